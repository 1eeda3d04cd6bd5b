// Placeholder art: names the shader and the properties the game sets or asks for; no program.
Shader "IonLight"
{
    Properties
    {
    }
    SubShader
    {
        Tags { "Queue"="Transparent" }
        Pass { }
    }
}
