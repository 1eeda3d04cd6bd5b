// Placeholder art: names the shader and the properties the game sets or asks for; no program.
Shader "HarborCladding"
{
    Properties
    {
        _PortAtlas ("Port atlas", 2D) = "white" {}
        _ServicePanels ("Service panels", 2D) = "white" {}
        _ShipRoofs ("Ship roofs", Float) = 0
    }
    SubShader
    {
        Tags { "Queue"="Geometry" }
        Pass { }
    }
}
