using UnityEngine;

public enum RunPhase { Title, Playing, Paused, BetweenLevels, Won, Lost }

internal readonly struct ConvoyViewport
{
    internal readonly float Scale, Width, Height;
    internal readonly bool Short;

    // Les seuils tenant compte de chaque dimension évitent le "paysage comprimé" :
    // un téléphone portrait large (740x1846) doit aussi conserver les règles courtes.
    internal bool Compact => Width < 750f || (Short && Width < 930f);
    internal bool Narrow => Width < 555f;

    // Réserves en fraction de hauteur : la prévisualisation mobile (960x444) reste
    // donc courte tout en permettant à la vraie fenêtre construite (1280x546) de
    // profiter de sa largeur réelle. Les seuils absolus ne s'appliquent qu'aux aperçus.
    internal float Edge => Short ? 5f : (Compact ? 9f : 16f);
    /// <summary>
    /// Beyond 1350 units of width, the action area stays centred.
    /// </summary>
    internal float ActionInset => Mathf.Max(Edge, (Width - 1350f) * .5f);
    internal float TopClearance => Edge + (Short ? 34f : 51f);
    internal float BottomClearance => Edge + (Short
        ? (Compact ? 79f : 45f)
        : (Compact || Width < 780f ? 113f : 74f));

    internal ConvoyViewport(int width, int height)
    {
        Short = height <= 500;
        // Fits a reference 370 wide and 580 high (326 when short). 1280x546 gives scale 0.94, or
        // 1360x580 units, and 960x444 is short, giving scale 1.36, or 705x326. The floor prevents
        // division by zero.
        Scale = Mathf.Max(.001f, Mathf.Min(width / 370f, height / (Short ? 326f : 580f)));
        Width = width / Scale;
        Height = height / Scale;
    }
}
