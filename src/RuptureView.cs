/*
 * Drives the main camera: it frames the play area for the screen shape, relights the scene per
 * level, renders a planar reflection of the harbor and applies a two-level bloom grade.
 * UpdateFraming runs from Awake and again whenever the pixel size changes. LateUpdate reapplies
 * sun, ambient and fog only when run.Level changes. Both set reflectionDirty, and OnPreCull
 * re-renders the mirror camera only while that flag is set, passing the texture to ConvoyArt.
 * OnRenderImage falls back to a plain copy when the grade shader is missing or unsupported.
 */
using UnityEngine;

[DefaultExecutionOrder(-50)]
[RequireComponent(typeof(Camera))]
public sealed class RuptureView : MonoBehaviour
{
    /// <summary>
    /// Per-level palettes, indexed by the level clamped to 0..2.
    /// </summary>
    readonly Color[] suns =
    {
        new Color(1f, .91f, .76f), new Color(1f, .78f, .59f), new Color(.82f, .89f, 1f)
    };
    readonly Color[] mist =
    {
        new Color(.49f, .65f, .7f), new Color(.6f, .53f, .49f), new Color(.41f, .49f, .63f)
    };
    Camera lens;
    Material grade;
    ConvoyRun run;
    Camera mirror;
    RenderTexture reflectedHarbor;
    bool reflectionDirty;
    /// <summary>
    /// district starts at -1 so the first LateUpdate always applies lighting.
    /// </summary>
    int lastWidth, lastHeight, district = -1;
    /// <summary>
    /// Points in the run's local space that must stay on screen; only the magnitude of x is used,
    /// so each point covers both sides.
    /// </summary>
    static readonly Vector3[] PlayfieldExtents =
    {
        new Vector3(6.6f, 0f, -2.85f),    // bas-côtés du quai
        new Vector3(6.6f, 2.2f, -2.2f),   // parapets, grues et hauts bâtiments échelonnés
        new Vector3(6.7f, 5.3f, -1.7f),   // dessins angulaires des grues
        new Vector3(7.7f, 3.4f, 48f),     // dernières silhouettes du port
        new Vector3(5f, 5.3f, 24.5f)      // superstructures du croiseur d'escorte
    };

    void Awake()
    {
        lens = GetComponent<Camera>();
        gameObject.AddComponent<ArmoryPreview>();
        // May be null: lighting then uses level 1, framing stays in world space, and no reflection
        // is rendered.
        run = Object.FindAnyObjectByType<ConvoyRun>();
        Application.targetFrameRate = 60;
        QualitySettings.antiAliasing = 4;
        QualitySettings.shadowDistance = 52f;
        QualitySettings.shadows = ShadowQuality.All;
        QualitySettings.shadowResolution = ShadowResolution.High;
        lens.allowHDR = true;
        Shader shader = Resources.Load<Shader>("CoastalGrade");
        if (shader && shader.isSupported) grade = new Material(shader);

        UpdateFraming();
    }

    void Update()
    {
        if (lastWidth != lens.pixelWidth || lastHeight != lens.pixelHeight)
            UpdateFraming();
    }

    void LateUpdate()
    {
        int currentDistrict = run ? run.Level : 1;
        if (currentDistrict != district)
        {
            district = currentDistrict;
            // Level 1 maps to 0, 2 to 1, and 3 or above to 2; level 3 puts the sun at Euler(37,
            // -125, 0).
            int i = Mathf.Clamp(district - 1, 0, 2);
            ConvoyArt.SetHarborSector(district);
            Light sun = RenderSettings.sun;
            if (sun)
            {
                sun.transform.rotation = Quaternion.Euler(43 - i * 3f, -145 + i * 10f, 0);
                sun.color = suns[i];
                sun.intensity = i == 1 ? 1.64f : 1.55f;
                sun.shadowStrength = .82f;
                // Negated forward points from the scene toward the sun.
                Shader.SetGlobalVector("_HarborSunDirection", -sun.transform.forward);
                Shader.SetGlobalColor("_HarborSunColor", suns[i].linear);
            }
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = Color.Lerp(new Color(.69f, .82f, .97f), mist[i], .18f);
            RenderSettings.ambientEquatorColor = Color.Lerp(new Color(.49f, .64f, .69f), mist[i], .24f);
            RenderSettings.ambientGroundColor = new Color(.30f, .39f, .39f);
            RenderSettings.fogColor = lens.backgroundColor = mist[i];
            // New lighting changes what the reflection shows, so it is re-rendered at the next
            // cull.
            reflectionDirty = true;
        }
    }

    void UpdateFraming()
    {
        reflectionDirty = true;
        lastWidth = Mathf.Max(1, lens.pixelWidth);
        lastHeight = Mathf.Max(1, lens.pixelHeight);
        var view = new ConvoyViewport(lastWidth, lastHeight);
        float aspect = (float)lastWidth / lastHeight;
        // La machine reste inchangée : sur un téléphone étroit, on regarde devant elle.
        float lookAhead = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(1.48f, .52f, aspect));
        // Aspect 1.48 or wider gives a 34° pitch, .52 or narrower gives 64°; at aspect 1.0
        // InverseLerp returns .5, SmoothStep keeps .5, and the pitch is 49°.
        Quaternion deck = Quaternion.Euler(Mathf.Lerp(34f, 64f, lookAhead), 0f, 0f);
        Vector3 forward = deck * Vector3.forward;
        Vector3 up = deck * Vector3.up;
        const float vertical = 52f;
        lens.fieldOfView = vertical;
        float tanHalf = Mathf.Tan(vertical * .5f * Mathf.Deg2Rad);
        // Clearances become normalized screen heights: topScreen is the usable top edge, and
        // -bottomScreen is the usable bottom edge.
        float topScreen = 1f - 2f * view.TopClearance / view.Height;
        float bottomScreen = 1f - 2f * view.BottomClearance / view.Height;
        float safeDistance = 0f;
        float topNeed = float.NegativeInfinity;
        float bottomNeed = float.PositiveInfinity;
        foreach (Vector3 corner in PlayfieldExtents)
        {
            float along = Vector3.Dot(corner, forward);
            float height = Vector3.Dot(corner, up);
            // Horizontal fit: |x| must stay within 96% of the half-width at depth distance +
            // along.
            safeDistance = Mathf.Max(safeDistance, Mathf.Abs(corner.x) / (.96f * aspect * tanHalf) - along);
            // With the camera at up*levelY - forward*D, a corner stays under the top edge when
            // levelY >= topNeed - topScreen*tanHalf*D and above the bottom edge when levelY <=
            // bottomNeed + bottomScreen*tanHalf*D.
            topNeed = Mathf.Max(topNeed, height - topScreen * tanHalf * along);
            bottomNeed = Mathf.Min(bottomNeed, height + bottomScreen * tanHalf * along);
        }
        // Smallest D at which those two bounds on levelY meet.
        safeDistance = Mathf.Max(safeDistance, (topNeed - bottomNeed) / ((topScreen + bottomScreen) * tanHalf));
        RenderSettings.fogStartDistance = safeDistance + 12f;
        RenderSettings.fogEndDistance = safeDistance + 102f;
        lens.farClipPlane = Mathf.Max(125f, safeDistance + 76f);

        // Midpoint of the two levelY bounds at the chosen distance, splitting the spare room
        // evenly between top and bottom.
        float levelY = .5f * (topNeed + bottomNeed + (bottomScreen - topScreen) * tanHalf * safeDistance);
        var local = up * levelY - forward * safeDistance;
        // The offset is expressed in the run's frame, so the camera follows its position and
        // rotation.
        if (run)
            transform.SetPositionAndRotation(run.transform.TransformPoint(local),
                run.transform.rotation * deck);
        else
            transform.SetPositionAndRotation(local, deck);
    }

    void OnPreCull()
    {
        // Nothing is rendered when the flag is unset, without a run, or on a null graphics device,
        // so the reflection is redrawn once per change rather than every frame.
        if (!reflectionDirty || !run || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            return;
        reflectionDirty = false;
        if (!mirror)
        {
            var cameraObject = new GameObject("Reflet du port")
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            mirror = cameraObject.AddComponent<Camera>();
            // Disabled so that it renders only through the explicit Render call below.
            mirror.enabled = false;
            mirror.cullingMask = 1 << ConvoyArt.HarborReflectionLayer; // architecture statique du fond de port ; la flotte reste seulement dessinée
            mirror.clearFlags = CameraClearFlags.SolidColor;
            mirror.backgroundColor = Color.clear;
            mirror.allowHDR = false;
            mirror.allowMSAA = false;
            mirror.useOcclusionCulling = false;
            reflectedHarbor = new RenderTexture(512, 512, 16, RenderTextureFormat.ARGB32)
            {
                name = "Architecture réfléchie",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            mirror.targetTexture = reflectedHarbor;
        }

        float waterY = run.transform.position.y + ConvoyArt.TideHeight;
        // Réflexion parfaitement verticale autour de la hauteur réelle de l'eau.
        Matrix4x4 reflection = Matrix4x4.Scale(new Vector3(1f, -1f, 1f));
        // Together with the -1 y scale, this maps y to 2*waterY - y, mirroring the scene about the
        // water plane.
        reflection.m13 = 2f * waterY;
        mirror.transform.SetPositionAndRotation(reflection.MultiplyPoint3x4(transform.position),
            Quaternion.LookRotation(reflection.MultiplyVector(transform.forward),
            reflection.MultiplyVector(transform.up)));
        // The mirror view applies the reflection first and then the main view.
        mirror.worldToCameraMatrix = lens.worldToCameraMatrix * reflection;
        mirror.projectionMatrix = lens.projectionMatrix;
        // Plan légèrement abaissé après réflexion : supprime le jitter de profondeur
        // au contact et ne met jamais du ciel derrière la bordure du port.
        Vector3 planePoint = mirror.worldToCameraMatrix.MultiplyPoint3x4(
            Vector3.up * (waterY + .025f));
        Vector3 planeNormal = mirror.worldToCameraMatrix.MultiplyVector(Vector3.up);
        Vector4 plane = new Vector4(planeNormal.x, planeNormal.y, planeNormal.z,
            -Vector3.Dot(planeNormal, planePoint));
        // Must follow the copy of lens.projectionMatrix, because the oblique matrix is built from
        // the mirror's current projection; it clips geometry below the plane.
        mirror.projectionMatrix = mirror.CalculateObliqueMatrix(plane);
        bool invert = GL.invertCulling;
        try
        {
            // Le retournement derrière la matrice de projection change l'orientation
            // des triangles : on restaure l'orientation normale du rendu direct.
            GL.invertCulling = !invert;
            mirror.Render();
        }
        finally
        {
            // finally restores the flag even if Render throws.
            GL.invertCulling = invert;
        }
        ConvoyArt.SetHarborReflection(reflectedHarbor);
    }

    void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        if (!grade) { Graphics.Blit(source, destination); return; }
        // Double pyramide adaptée à mobile : halo large, étincelles fines et
        // reconstruction HDR seulement dans les zones réellement brillantes.
        RenderTexture tighter = RenderTexture.GetTemporary(
            Mathf.Max(1, source.width / 4), Mathf.Max(1, source.height / 4), 0, source.format);
        tighter.filterMode = FilterMode.Bilinear;
        // Pass 0 downsamples to quarter size, pass 1 to eighth size, and pass 2 composites both
        // over the source; at 1280x546 the sizes are 320x136 and 160x68.
        Graphics.Blit(source, tighter, grade, 0);
        RenderTexture wider = RenderTexture.GetTemporary(
            Mathf.Max(1, source.width / 8), Mathf.Max(1, source.height / 8), 0, source.format);
        wider.filterMode = FilterMode.Bilinear;
        Graphics.Blit(tighter, wider, grade, 1);
        grade.SetTexture("_BloomTex", tighter);
        grade.SetTexture("_WideTex", wider);
        // Temporaries are released only after the final pass has read them.
        Graphics.Blit(source, destination, grade, 2);
        RenderTexture.ReleaseTemporary(wider);
        RenderTexture.ReleaseTemporary(tighter);
    }

    void OnDestroy()
    {
        if (grade) Destroy(grade);
        if (mirror) { mirror.targetTexture = null; Destroy(mirror.gameObject); }
        if (reflectedHarbor)
        {
            // ConvoyArt drops its reference before the texture is released.
            ConvoyArt.SetHarborReflection(null);
            reflectedHarbor.Release();
            Destroy(reflectedHarbor);
        }
    }
}
