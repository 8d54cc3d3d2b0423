/*
 * Builds one small world the way the game's world scene holds it, and only what the plug-in looks
 * for: a main camera, the sun light, a gradient skybox, the shaders it finds by name, a Forward+
 * pipeline, world materials of each kind the tint sorts, instanced street lamps and string bulbs,
 * the modelled lamps, a task manager and a focused player holding a laptop. The start and the
 * tests both build their world here.
 */
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Holds what Build makes so a caller can inspect it after the plug-in has run. Program, for one,
/// reads the sun's colour and shadow strength and leaves Sun out of its count of lights by
/// reference.
/// </summary>
public class World
{
    /// <summary>
    /// Build gives the sun this colour. Because it is public and static, a caller can compare the
    /// sun's later colour against the starting one.
    /// </summary>
    public static readonly Color SunColor = new Color(1f, 0.95f, 0.9f);
    public Camera Camera;
    public Light Sun;
    public Material Skybox;
    public UniversalRenderPipelineAsset Pipeline;
    /// <summary>
    /// One material per shader family the world uses, each made once in Build. Screen shares the
    /// toon shader with Toon but is told apart by its name and texture.
    /// </summary>
    public Material Toon, UrpUnlit, LightUnlit, Particle, Transparent, Outline, Legacy, Fire, Water, Screen;
    public Material StreetBulb, DeckBulb, TableGlass;
    public StreetLampInstancing StreetLamps;
    public DeckLightInstancing DeckLights;
    public TaskManager Tasks;
    public PlayerFocusController Player;

    // The shaders by the names the plug-in sorts materials by, each with the properties it declares.
    private static readonly string[] ToonProperties =
    {
        "_BaseColor", "_MainTex", "_BaseColor_Step", "_ShadeColor_Step", "_Emissive_Color", "_Emissive_Tex",
        "_Is_LightColor_Base", "_Is_LightColor_1st_Shade", "_Is_LightColor_2nd_Shade", "_Is_LightColor_HighColor",
        "_Is_LightColor_RimLight", "_Is_LightColor_Ap_RimLight", "_Is_LightColor_MatCap", "_Is_LightColor_Outline",
        "_Is_LightColor_AR"
    };
    /// <summary>
    /// Shared by the URP unlit and particle shaders, so both declare the same blend, surface and
    /// culling properties.
    /// </summary>
    private static readonly string[] UrpProperties =
    {
        "_BaseColor", "_BaseMap", "_Surface", "_Blend", "_SrcBlend", "_DstBlend", "_SrcBlendAlpha", "_DstBlendAlpha",
        "_ZWrite", "_Cull"
    };

    /// <summary>
    /// Sets the global RenderSettings and GraphicsSettings as well as filling the returned object.
    /// A second Build without FrameLoop.Reset therefore replaces the previous world's sun, skybox,
    /// ambient probe and pipeline everywhere.
    /// </summary>
    public static World Build()
    {
        var world = new World();
        var toon = new Shader("Toon", ToonProperties);
        var unlit = new Shader("Universal Render Pipeline/Unlit", UrpProperties);
        var particles = new Shader("Universal Render Pipeline/Particles/Unlit", UrpProperties);
        var transparent = new Shader("Shader Graphs/TransparentShader", "_BaseColor");
        var outline = new Shader("Shader Graphs/OutlineShader", "_OutlineColor");
        var legacy = new Shader("Unlit/Transparent", "_MainTex", "_Color");
        var fire = new Shader("Shader Graphs/Fire", "_Color_1", "_Color_2", "_Color_3", "_Color_4");
        var water = new Shader("Stylized Water 3/Standard", "_BaseColor", "_ShallowColor", "_FoamColor", "_IntersectionColor");
        // Declares each property set on the skybox below. Program.Describe checks
        // HasProperty("_SkyGradientTop") before it reads the colour.
        var sky = new Shader("Skybox/Gradient", "_SkyGradientTop", "_SkyGradientBottom", "_HorizonLineColor",
            "_HorizonLineContribution", "_SunHaloColor", "_SunHaloContribution", "_SunDiscColor", "_SunDiscMultiplier");

        // The tag is set in the initializer, before the camera is added. MainCamera is the tag
        // Unity's Camera.main looks up.
        world.Camera = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
        // Eye height, 10 units back from the origin, so the street lamps at z=5 and the deck bulbs
        // at z=8 lie ahead of it.
        world.Camera.transform.position = new Vector3(0f, 1.7f, -10f);

        world.Sun = new GameObject("Directional Light").AddComponent<Light>();
        world.Sun.type = LightType.Directional;
        world.Sun.color = SunColor;
        world.Sun.intensity = 1.2f;
        // Shadows start at full strength; Program prints this value each hour.
        world.Sun.shadowStrength = 1f;
        world.Sun.transform.rotation = Quaternion.Euler(50f, 30f, 0f);
        // Registering the light here lets code that asks RenderSettings for the sun find this
        // light without a search.
        RenderSettings.sun = world.Sun;

        world.Skybox = new Material(sky) { name = "Sky Gradient" };
        world.Skybox.SetColor("_SkyGradientTop", new Color(0.35f, 0.6f, 0.95f));
        world.Skybox.SetColor("_SkyGradientBottom", new Color(0.75f, 0.88f, 1f));
        world.Skybox.SetColor("_HorizonLineColor", new Color(0.9f, 0.95f, 1f));
        world.Skybox.SetFloat("_HorizonLineContribution", 0.2f);
        world.Skybox.SetColor("_SunHaloColor", new Color(1f, 0.95f, 0.8f));
        world.Skybox.SetFloat("_SunHaloContribution", 0.3f);
        world.Skybox.SetColor("_SunDiscColor", Color.white);
        world.Skybox.SetFloat("_SunDiscMultiplier", 2f);
        RenderSettings.skybox = world.Skybox;
        // The default probe is all zeros, so after AddAmbientLight it holds only this flat ambient
        // colour.
        SphericalHarmonicsL2 ambient = default;
        ambient.AddAmbientLight(new Color(0.6f, 0.65f, 0.7f));
        RenderSettings.ambientProbe = ambient;
        RenderSettings.reflectionIntensity = 1f;

        // The renderer data is in Forward+ mode and is the only entry in the pipeline's renderer
        // list. Additional lights start per vertex. Assigning defaultRenderPipeline makes this
        // asset the active pipeline.
        var renderer = ScriptableObject.CreateInstance<UniversalRendererData>();
        renderer.renderingMode = RenderingMode.ForwardPlus;
        world.Pipeline = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();
        world.Pipeline.rendererDataList = new ScriptableRendererData[] { renderer };
        world.Pipeline.additionalLightsRenderingMode = LightRenderingMode.PerVertex;
        GraphicsSettings.defaultRenderPipeline = world.Pipeline;

        world.Toon = new Material(toon) { name = "Toon House" };
        // The three light-colour flags start at three distinct values, 0, 0.5 and 1. The other
        // flags the shader declares are left unset.
        world.Toon.SetFloat("_Is_LightColor_Base", 0f);
        world.Toon.SetFloat("_Is_LightColor_1st_Shade", 0.5f);
        world.Toon.SetFloat("_Is_LightColor_2nd_Shade", 1f);
        world.Toon.SetFloat("_BaseColor_Step", 0.6f);
        world.Toon.SetFloat("_ShadeColor_Step", 0.4f);
        // The sign is slightly translucent (alpha 0.9). The window light uses the three-argument
        // Color, so its alpha is 1.
        world.UrpUnlit = Colored(unlit, "Sign", "_BaseColor", new Color(0.8f, 0.6f, 0.4f, 0.9f));
        world.LightUnlit = Colored(unlit, "Window Light", "_BaseColor", new Color(1f, 0.9f, 0.7f));
        world.Particle = Colored(particles, "Smoke", "_BaseColor", new Color(0.9f, 0.9f, 0.9f, 0.5f));
        world.Transparent = Colored(transparent, "Glass", "_BaseColor", new Color(0.7f, 0.8f, 0.9f, 0.3f));
        world.Outline = Colored(outline, "Outline", "_OutlineColor", new Color(0.2f, 0.1f, 0.1f));
        // The render queue is set in the initializer. The texture scale of (2, 1) tiles the art
        // twice across and once down.
        world.Legacy = new Material(legacy) { name = "Banner", renderQueue = 3100 };
        world.Legacy.SetTexture("_MainTex", new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "Banner Art" });
        world.Legacy.SetTextureScale("_MainTex", new Vector2(2f, 1f));
        // The four fire colours run from bright yellow down to near black.
        world.Fire = new Material(fire) { name = "Fire Camp" };
        world.Fire.SetColor("_Color_1", new Color(1f, 0.9f, 0.3f));
        world.Fire.SetColor("_Color_2", new Color(0.8f, 0.4f, 0.1f));
        world.Fire.SetColor("_Color_3", new Color(0.6f, 0.2f, 0.05f));
        world.Fire.SetColor("_Color_4", new Color(0.3f, 0.1f, 0f));
        // Colored sets only _BaseColor, so the three other water colours and the _UNLIT keyword
        // are added afterwards.
        world.Water = Colored(water, "Water", "_BaseColor", new Color(0.1f, 0.5f, 0.6f, 0.8f));
        world.Water.SetColor("_ShallowColor", new Color(0.3f, 0.8f, 0.8f, 0.6f));
        world.Water.SetColor("_FoamColor", new Color(0.95f, 0.95f, 0.9f));
        world.Water.SetColor("_IntersectionColor", new Color(0.9f, 1f, 1f));
        world.Water.EnableKeyword("_UNLIT");
        // The laptop screen carries its own texture and is the only material on the Laptop model
        // held by the player.
        world.Screen = new Material(toon) { name = "M_LaptopScreen" };
        world.Screen.SetTexture("_MainTex", new Texture2D(8, 8, TextureFormat.RGBA32, false) { name = "Desktop" });

        // Instanced street lamps along the road ahead of the camera and a string of deck bulbs.
        world.StreetBulb = Glass(toon, "Street Lamp Bulb");
        world.StreetLamps = new GameObject("Street Lamps").AddComponent<StreetLampInstancing>();
        world.StreetLamps.ToonInstanceMat2 = world.StreetBulb;
        // With i = 0, 1 and 2 the lamps stand at x = -4, 0 and 4, all at z = 5. Each lamp is one
        // matrix in the batch, not a GameObject.
        for (int i = 0; i < 3; i++)
            world.StreetLamps.StreetLampBatches.Matrices.Add(Matrix4x4.TRS(new Vector3(-4f + 4f * i, 0f, 5f), Quaternion.identity, Vector3.one));
        world.DeckBulb = Glass(toon, "Deck Bulb");
        world.DeckLights = new GameObject("Deck Lights").AddComponent<DeckLightInstancing>();
        world.DeckLights.ToonInstanceMat2 = world.DeckBulb;
        // Seven bulbs at x = 0 to 6, 3 units up at z = 8, all drawn with the one DeckBulb
        // material.
        for (int i = 0; i < 7; i++)
            world.DeckLights.DeckLightBatches.Matrices.Add(Matrix4x4.TRS(new Vector3(i, 3f, 8f), Quaternion.identity, Vector3.one));

        // Modelled lamps, each with the glass the plug-in swaps for a glowing copy.
        world.TableGlass = Glass(toon, "White 5");
        // Two slots: the Toon body and the glass. TableGlass is kept on the world; the other
        // lamps' glass is not.
        Model("MD_TableLight", new Vector3(2f, 0.8f, 3f), world.Toon, world.TableGlass);
        Model("MD_Side_Lamp", new Vector3(-2f, 0.8f, 3f), world.Toon, Glass(toon, "M_Glass Opaque Halloween Y"));
        Model("MD_ToolShop_Building_Lamp", new Vector3(-3f, 2.5f, 6f), Glass(toon, "M_Glass Opaque Small"));
        Material shopBulb = Glass(toon, "White Light 5");
        // This deck light and the next share one material and stand 0.05 apart on z. Anything done
        // per material therefore meets it on both renderers. The mushroom caps and the crystals
        // below are paired the same way.
        Model("MD_ToolShop_Building_Deck Light", new Vector3(-6f, 2.5f, 6f), shopBulb);
        Model("MD_ToolShop_Building_Deck Light", new Vector3(-6f, 2.5f, 6.05f), shopBulb);
        // Model returns the renderer, so the scale is set on its transform. The roof light becomes
        // a 10 by 1 by 8 box.
        Model("MD_SchoolRoof Light", new Vector3(0f, 4f, 20f), Glass(toon, "M_SchoolBlue")).transform.localScale = new Vector3(10f, 1f, 8f);
        Model("LightHouse Base", new Vector3(20f, 10f, 40f), Glass(toon, "Light Glass")).transform.localScale = new Vector3(3f, 20f, 3f);
        Model("MD_Tent Fire 1", new Vector3(4f, 0f, 4f), world.Fire);
        Material cap = Glass(toon, "Cave MushroomTop");
        Model("MushroomTop 1", new Vector3(-5f, 0.3f, 2f), cap);
        Model("MushroomTop 2", new Vector3(-5.5f, 0.3f, 2.5f), cap);
        // This material is separate from the caps' "Cave MushroomTop" and differs from it only by
        // name.
        Model("Mushroom Tall", new Vector3(-9f, 0.3f, 2f), Glass(toon, "Cave Mushroom"));
        Material crystal = Glass(toon, "CaveCrystal");
        Model("FX_Crystal_01", new Vector3(6f, 0.5f, 9f), crystal);
        Model("FX_Crystal_01 (1)", new Vector3(6.5f, 0.5f, 9f), crystal);

        // TaskManager.I finds this object through FindAnyObjectByType. IsWriting starts false.
        world.Tasks = new GameObject("Task Manager").AddComponent<TaskManager>();
        world.Player = new GameObject("Player").AddComponent<PlayerFocusController>();
        world.Player.IsFocus = true;
        world.Player.transform.position = new Vector3(1f, 0f, 0f);
        // worldPositionStays is true, so the laptop keeps its world position (1, 1, 0.4). That is
        // a local offset of (0, 1, 0.4) from the player at (1, 0, 0).
        Model("Laptop", new Vector3(1f, 1f, 0.4f), world.Screen).transform.SetParent(world.Player.transform, true);
        return world;
    }

    /// <summary>
    /// Starts the plug-in as BepInEx does, on a GameObject of its own, then loads the world scene.
    /// </summary>
    public static DawnPlugin StartPlugin(int scene = 2)
    {
        // The plug-in component is added before the scene load; in the reverse order the scene
        // would load before the plug-in exists. Program uses the default scene index.
        var plugin = new GameObject("BepInEx_Manager").AddComponent<DawnPlugin>();
        UnityEngine.SceneManagement.SceneManager.LoadScene(scene, UnityEngine.SceneManagement.LoadSceneMode.Single);
        return plugin;
    }

    /// <summary>
    /// Each call makes a new material with one colour property set, so no two callers share an
    /// instance.
    /// </summary>
    private static Material Colored(Shader shader, string name, string property, Color color)
    {
        var material = new Material(shader) { name = name };
        material.SetColor(property, color);
        return material;
    }

    /// <summary>
    /// Every glass made here gets the same dim grey emission on the toon shader, so the glass
    /// materials differ only by name.
    /// </summary>
    private static Material Glass(Shader shader, string name)
    {
        var material = new Material(shader) { name = name };
        material.SetColor("_Emissive_Color", new Color(0.1f, 0.1f, 0.1f));
        return material;
    }

    /// <summary>
    /// A unit cube at the position holding the given materials, one per slot.
    /// </summary>
    private static MeshRenderer Model(string name, Vector3 position, params Material[] materials)
    {
        var go = new GameObject(name);
        go.transform.position = position;
        go.AddComponent<MeshFilter>().sharedMesh = NewCube();
        var renderer = go.AddComponent<MeshRenderer>();
        // The array order is the slot order, so the first material passed fills slot 0.
        renderer.sharedMaterials = materials;
        return renderer;
    }

    // A mesh per model, as each world's meshes go with it when the engine is reset.
    private static Mesh NewCube()
    {
        var mesh = new Mesh { name = "Cube" };
        var corners = new Vector3[8];
        for (int i = 0; i < 8; i++)
            corners[i] = new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f);
        mesh.vertices = corners;
        // Only vertices are set, which is enough for RecalculateBounds to give a box from -0.5 to
        // 0.5 on each axis.
        mesh.RecalculateBounds();
        return mesh;
    }
}
