// Placeholder art: names the shader and the properties the game sets or asks for; no program.
Shader "ArmoryFinish"
{
    Properties
    {
    }
    SubShader
    {
        Tags { "Queue"="Geometry" }
        Pass { }
    }
}
