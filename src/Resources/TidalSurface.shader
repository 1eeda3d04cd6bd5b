// Placeholder art: names the shader and the properties the game sets or asks for; no program.
Shader "TidalSurface"
{
    Properties
    {
        _WaveSpectrum ("Wave spectrum", 2D) = "black" {}
        _HarborReflection ("Harbour reflection", 2D) = "black" {}
        _HasReflection ("Has reflection", Float) = 0
        _Sector ("Sector", Float) = 0
    }
    SubShader
    {
        Tags { "Queue"="Geometry" }
        Pass { }
    }
}
