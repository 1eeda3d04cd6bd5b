// Placeholder art: names the shader and the properties the game sets or asks for; no program.
Shader "HarborWaterline"
{
    Properties
    {
        _RoundHull ("Round hull", Float) = 0
    }
    SubShader
    {
        Tags { "Queue"="Transparent" }
        Pass { }
    }
}
