// Placeholder art: names the shader and the properties the game sets or asks for; no program.
Shader "ImpactVapor"
{
    Properties
    {
        _Shards ("Shards", Float) = 0
    }
    SubShader
    {
        Tags { "Queue"="Transparent" }
        Pass { }
    }
}
