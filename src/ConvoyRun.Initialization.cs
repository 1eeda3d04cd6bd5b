/*
 * Builds the run's scene objects once: the squad, wave and effect groups, the solid-color
 * materials, a text material tied to the built-in font, one white vertex-colored cube mesh that
 * Box gives every block, and a row of defense-line marks, then the first soldier. The initialized
 * flag lets Start, Update, StartRun and RestartRun all call Initialize without building twice.
 * OnDestroy drops the font subscription and destroys the mesh and material made here.
 */
using UnityEngine;

public sealed partial class ConvoyRun : MonoBehaviour
{
    private Mesh block;
    private Material rifleLight, fanLight, lanceLight, impactLight, lineLight, alarmLight, labelBack, labelInk;
    private Font labelFont;
    private Camera gameCamera;
    private Vector3 lastMouse;
    private Vector2Int lastWindowSize;
    private float targetX, squadX, waveTime, elapsed, cooldown, equipTime, noticeTime, lineAlarm;
    private int spawnSerial, nextRecruit;
    private bool initialized;

    private void Initialize()
    {
        if (initialized) return;
        // The flag is set first, so any later call returns at once.
        initialized = true;
        gameCamera = Camera.main;
        ConvoyFX.Setup();
        Transform bridge = ConvoyArt.Bridge(transform);

        squad = Group("Escouade", transform);
        actors = Group("Vague", transform);
        effects = Group("Traceurs et impacts", transform);

        rifleLight = ConvoyArt.Mat(new Color(.55f, .78f, 1f));
        fanLight = ConvoyArt.Mat(new Color(1f, .63f, .2f));
        lanceLight = ConvoyArt.Mat(new Color(.3f, .93f, 1f));
        impactLight = ConvoyArt.Mat(new Color(1f, .95f, .78f));
        lineLight = ConvoyArt.Mat(new Color(.4f, .9f, .8f));
        alarmLight = ConvoyArt.Mat(new Color(1f, .3f, .18f));
        labelBack = ConvoyArt.Mat(new Color(.035f, .085f, .12f));
        labelFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        labelInk = new Material(Resources.Load<Shader>("HarborLettering"));
        // Copies the font atlas now, then again on every rebuild; rebuilds of other fonts are
        // ignored.
        RefreshLettering(labelFont);
        Font.textureRebuilt += RefreshLettering;
        // One shaded cube drives every runtime-colored field block.
        var tool = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // Instantiate returns a copy, so writing colors leaves the built-in cube mesh untouched.
        block = Instantiate(tool.GetComponent<MeshFilter>().sharedMesh);
        block.name = "Bloc teintable";
        var tints = new Color32[block.vertexCount];
        for (int i = 0; i < tints.Length; i++) tints[i] = Color.white;
        block.colors32 = tints;
        // Deactivated first because Destroy only takes effect at the end of the frame.
        tool.SetActive(false);
        Destroy(tool);

        // 21 marks at 0.54 spacing, centers from −5.4 to 5.4, all at DefenseZ; SetLine recolors
        // them together.
        for (int i = -10; i <= 10; i++)
        {
            Transform rule = Box("Ligne de défense", bridge, lineLight);
            rule.localPosition = new Vector3(i * 0.54f, 0.055f, DefenseZ);
            rule.localScale = new Vector3(0.35f, 0.025f, 0.09f);
            lineMarks.Add(rule.GetComponent<MeshRenderer>());
        }

        // The default delay of −1 adds the soldier at full size, with no grow-in.
        AddSoldier();
        PoseSquad(0f, true);
        lastMouse = Input.mousePosition;
    }
    private void RefreshLettering(Font rebuilt)
    {
        if (rebuilt == labelFont && labelInk) labelInk.mainTexture = labelFont.material.mainTexture;
    }
    private void OnDestroy()
    {
        Font.textureRebuilt -= RefreshLettering;
        if (labelInk) Destroy(labelInk);
        if (block) Destroy(block);
    }
}
