// Placeholder art: names the shader and the properties the game sets or asks for; no program.
Shader "HarborSignal"
{
    Properties
    {
        _Color ("Color", Color) = (1,1,1,1)
        _Sweep ("Sweep", Float) = 0
    }
    SubShader
    {
        Tags { "Queue"="Transparent" }
        Pass { }
    }
}
