// Placeholder art: names the shader and the properties the game sets or asks for; no program.
Shader "HarborLettering"
{
    Properties
    {
        _MainTex ("Font Texture", 2D) = "white" {}
    }
    SubShader
    {
        Tags { "Queue"="Transparent" }
        Pass { }
    }
}
