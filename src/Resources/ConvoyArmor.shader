// Placeholder art: names the shader and the properties the game sets or asks for; no program.
Shader "ConvoyArmor"
{
    Properties
    {
        _SurfaceSwatches ("Surface swatches", 2D) = "white" {}
        _Flash ("Flash", Float) = 0
        _HarborStructure ("Harbour structure", Float) = 0
    }
    SubShader
    {
        Tags { "Queue"="Geometry" }
        Pass { }
    }
}
