// Placeholder art: names the shader and the properties the game sets or asks for; no program.
Shader "HarborDeck"
{
    Properties
    {
        _SurfaceSwatches ("Surface swatches", 2D) = "white" {}
        _Sector ("Sector", Float) = 0
    }
    SubShader
    {
        Tags { "Queue"="Geometry" }
        Pass { }
    }
}
