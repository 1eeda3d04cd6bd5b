// Placeholder art: names the shader and the properties the game sets or asks for; no program.
Shader "ConvoyPaint"
{
    Properties
    {
        _Tint ("Tint", Color) = (1,1,1,1)
        _Color ("Color", Color) = (1,1,1,1)
    }
    SubShader
    {
        Tags { "Queue"="Geometry" }
        Pass { }
    }
}
