// Placeholder art: names the shader and the properties the game sets or asks for; no program.
Shader "CoastalGrade"
{
    Properties
    {
        _MainTex ("Frame", 2D) = "black" {}
        _BloomTex ("Bloom", 2D) = "black" {}
        _WideTex ("Wide bloom", 2D) = "black" {}
    }
    SubShader
    {
        Tags { "Queue"="Geometry" }
        Pass { }
    }
}
