/*
 * Renders an offscreen portrait of the equipped weapon into a texture that other code reads
 * through Portrait. Start builds a disabled orthographic camera on its own layer under a rig and
 * hides that layer from the attached camera. When the weapon changes, or module counts change for
 * Nova onward, LateUpdate rebuilds the display model. It then spends 0.56 s of unscaled time
 * swinging the camera from 27° to 14° of yaw, refitting the frame to the mesh's projected vertices
 * and rendering manually each frame. OnDestroy frees the rig, texture and material.
 */
using UnityEngine;
using UnityEngine.Rendering;

public sealed class ArmoryPreview : MonoBehaviour {
    private const int StudioLayer = 29;
    private const int TextureWidth = 544, TextureHeight = 208;
    private ConvoyRun run;
    private Camera studio;
    private RenderTexture portrait;
    private Transform rig, model;
    private Material finish;
    private MeshFilter shape;
    private Vector3[] vertices;
    private int equipped = -1, fanModules, railModules;
    private float changed;
    private bool settling;
    public Texture Portrait { get { return portrait; } }

    private void Start() {
        run = FindAnyObjectByType<ConvoyRun>();
        // Keeps the preview model out of this object's own camera view.
        GetComponent<Camera>().cullingMask &= ~(1 << StudioLayer);
        rig = new GameObject("Vitrine d’équipement").transform;
        rig.position = new Vector3(2450f, 10f, 0f);
        studio = new GameObject("Optique d’arsenal").AddComponent<Camera>();
        studio.transform.SetParent(rig, false);
        // Disabled, so it draws only when Render is called in LateUpdate.
        studio.enabled = false;
        studio.orthographic = true;
        studio.cullingMask = 1 << StudioLayer;
        studio.clearFlags = CameraClearFlags.SolidColor;
        studio.backgroundColor = Color.clear;
        studio.allowHDR = false;
        studio.nearClipPlane = .05f;
        studio.farClipPlane = 12f;
        portrait = new RenderTexture(TextureWidth, TextureHeight, 24, RenderTextureFormat.ARGB32) { antiAliasing = 4 };
        studio.targetTexture = portrait;
        Shader finishShader = Resources.Load<Shader>("ArmoryFinish");
        // Without the shader, finish stays null and the model keeps whatever material it was built
        // with.
        if (finishShader) finish = new Material(finishShader);
    }

    private void LateUpdate() {
        if (!run || !studio) return;
        // Module counts only trigger a redraw for Nova and the weapons after it; other weapons
        // ignore module changes.
        bool modulesChanged = run.Weapon >= ConvoyRun.Nova && (run.FanModules != fanModules || run.RailModules != railModules);
        if (run.Weapon != equipped || modulesChanged) {
            equipped = run.Weapon; fanModules = run.FanModules; railModules = run.RailModules; changed = Time.unscaledTime;
            // Destroy is deferred to the end of the frame, so deactivating first keeps the old
            // model out of this frame's render.
            if (model) { model.gameObject.SetActive(false); Destroy(model.gameObject); }
            model = ConvoyArt.DisplayWeapon(rig, equipped, fanModules, railModules);
            shape = model.GetComponentInChildren<MeshFilter>();
            if (!shape) return;
            shape.gameObject.layer = StudioLayer;
            if (finish) shape.GetComponent<MeshRenderer>().sharedMaterial = finish;
            // Reading vertices copies the array, so it is done once per change rather than every
            // frame.
            vertices = shape.sharedMesh.vertices;
            settling = true;
        }
        if (!settling) return;
        // Unscaled time lets the swing finish even when the game's time scale is zero.
        float t = Mathf.Clamp01((Time.unscaledTime - changed) / .56f);
        float yaw = Mathf.Lerp(27f, 14f, Mathf.SmoothStep(0, 1, t)) * Mathf.Deg2Rad;
        Vector3 center = shape.transform.TransformPoint(shape.sharedMesh.bounds.center);
        // Orbits at radius 4.5 and height 1.9; at t = 0, yaw 27° gives an offset of about (4.01,
        // 1.9, 2.04).
        studio.transform.position = center + new Vector3(4.5f * Mathf.Cos(yaw), 1.9f, 4.5f * Mathf.Sin(yaw));
        studio.transform.LookAt(center);
        studio.transform.Rotate(0, 0, -6f, Space.Self);
        // This takes mesh-local vertices into camera space, where x and y are positions on the
        // orthographic image plane.
        Matrix4x4 toCamera = studio.transform.worldToLocalMatrix * shape.transform.localToWorldMatrix;
        Vector2 min = new Vector2(float.PositiveInfinity, float.PositiveInfinity), max = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
        foreach (Vector3 vertex in vertices) {
            Vector3 p = toCamera.MultiplyPoint3x4(vertex);
            min = Vector2.Min(min, new Vector2(p.x, p.y));
            max = Vector2.Max(max, new Vector2(p.x, p.y));
        }
        Vector2 half = (max - min) * .5f, midpoint = (max + min) * .5f;
        // Slides the camera sideways so the projected box is centred in the image.
        studio.transform.position += studio.transform.right * midpoint.x + studio.transform.up * midpoint.y;
        // Takes half the height, or half the width divided by the 544/208 aspect, whichever is
        // larger, plus 15%; half (3, 0.8) gives max(0.8, 1.147) × 1.15 ≈ 1.32.
        studio.orthographicSize = Mathf.Max(half.y, half.x / studio.aspect) * 1.15f;
        studio.Render();
        // After the last frame, the portrait stays fixed until the next change.
        settling = t < 1f;
    }

    private void OnDestroy() {
        if (rig) Destroy(rig.gameObject);
        if (portrait) { portrait.Release(); Destroy(portrait); }
        if (finish) Destroy(finish);
    }
}
