// Stand-in for the game's own types (global namespace) that the plug-in uses. Not the game: the
// private members the plug-in binds or patches keep their names and signatures, and the behaviour
// is plain (walk toward a target, teleport into a distance range, sight by distance). Rig builds a
// character as the game's prefabs would, for the "Character_Scoutmaster" prefab and the host's players.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public enum BodypartType { Hip, Mid, Torso, Neck, Head, Arm_L, Elbow_L, Hand_L, Arm_R, Elbow_R, Hand_R, Leg_L, Knee_L, Foot_L, Leg_R, Knee_R, Foot_R }

public enum Segment { Beach, Tropics, Alpine, Caldera, TheKiln, Peak }

public class CharacterData
{
    public bool dead, isClimbing;
    public Transform spawnPoint;
}

public class CharacterRefs
{
    public CharacterAfflictions afflictions;
    public CharacterRagdoll ragdoll;
}

public class CharacterAfflictions : MonoBehaviour { }

public class CharacterInput : MonoBehaviour
{
    public Vector2 movementInput;
    public bool sprintIsPressed;
}

public class Bodypart : MonoBehaviour { public BodypartType partType; }

public class CharacterRagdoll : MonoBehaviour
{
    public Dictionary<BodypartType, Bodypart> partDict = new Dictionary<BodypartType, Bodypart>();
    public List<Bodypart> partList = new List<Bodypart>();
    public Transform bodySpawnPoint;
    public void ToggleCollision(bool value) { foreach (var part in partList) foreach (var c in part.GetComponents<Collider>()) c.enabled = value; }
}

public class Character : MonoBehaviour
{
    public static Character localCharacter;
    public string characterName;
    public bool inAirport, gameOver, isBot, isScoutmaster, isZombie, IsGhost;
    public CharacterData data = new CharacterData();
    public CharacterInput input;
    public CharacterRefs refs = new CharacterRefs();

    public Vector3 Center => refs.ragdoll && refs.ragdoll.partDict.TryGetValue(BodypartType.Torso, out Bodypart torso) && torso ? torso.transform.position : transform.position;
}

public class CharacterMovement : MonoBehaviour
{
    public float movementForce = 10f, drag = 2f, sprintMultiplier = 2f;

    /// <summary>Moves along the input direction at force over drag, times the sprint multiplier.</summary>
    void Update()
    {
        var character = GetComponent<Character>();
        Vector2 direction = character.input.movementInput;
        float speed = movementForce / drag * (character.input.sprintIsPressed ? sprintMultiplier : 1f);
        transform.position += new Vector3(direction.x, 0, direction.y) * speed * Time.deltaTime;
    }
}

public class CharacterClimbing : MonoBehaviour
{
    public float climbSpeed = 1f;
    public void StopClimbing() { GetComponent<Character>().data.isClimbing = false; }
}

public class Scoutmaster : MonoBehaviour
{
    const float SightRange = 40f;
    public Character currentTarget;
    public float targetHasSeenMeCounter;
    private Character character;
    private float sinceSeenTarget, tpCounter, chillForSeconds, targetForcedUntil;
    private static Material mat;
    private static readonly int STRENGTHID = Shader.PropertyToID("_Strength");
    private static readonly int GRAINMULTID = Shader.PropertyToID("_GrainMult");

    public bool preventSpawning
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => Character.localCharacter && Character.localCharacter.inAirport;
    }

    public static bool GetPrimaryScoutmaster(out Scoutmaster scoutmaster)
    {
        scoutmaster = FindFirstObjectByType<Scoutmaster>();
        return scoutmaster;
    }

    void Awake()
    {
        character = GetComponent<Character>();
        if (!mat) mat = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Scoutmaster static" };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        ResetInput();
        CalcVars();
        tpCounter += Time.deltaTime;
        if (!currentTarget && !preventSpawning) SetCurrentTarget(Nearest(), 0f);
        if (currentTarget) Chase();
        DoVisuals();
    }

    Character Nearest()
    {
        Character best = null;
        foreach (var c in FindObjectsByType<Character>(FindObjectsSortMode.None))
            if (!c.isScoutmaster && !c.data.dead && (!best || Vector3.Distance(c.Center, character.Center) < Vector3.Distance(best.Center, character.Center))) best = c;
        return best;
    }

    private void ResetInput() { character.input.movementInput = default; character.input.sprintIsPressed = false; }
    private void CalcVars() { sinceSeenTarget = CanSeeTarget(currentTarget) ? 0f : sinceSeenTarget + Time.deltaTime; }
    private void DoVisuals() { } // the game's static and grain visuals are not rebuilt
    private void Chase() { if (currentTarget) WalkTowards(currentTarget.Center, 1f); }

    private void WalkTowards(Vector3 position, float speed)
    {
        Vector3 direction = position - character.Center;
        direction.y = 0;
        direction = direction.normalized * speed;
        character.input.movementInput = new Vector2(direction.x, direction.z);
    }

    private void SetCurrentTarget(Character target, float forceForSeconds) { currentTarget = target; targetForcedUntil = Time.time + forceForSeconds; }
    private bool CanSeeTarget(Character target) => target && Vector3.Distance(target.Center, character.Center) < SightRange;
    private bool AnyoneCanSeeMe() => AnyoneCanSeePos(character.Center);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool AnyoneCanSeePos(Vector3 pos)
    {
        foreach (var c in FindObjectsByType<Character>(FindObjectsSortMode.None))
            if (!c.isScoutmaster && !c.data.dead && Vector3.Distance(c.Center, pos) < SightRange) return true;
        return false;
    }

    /// <summary>
    /// Tries random spots between the two distances from the target, on the ground below when a
    /// collider is within the height range, and takes the first one nobody can see.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Teleport(Character target, float minDistance, float maxDistance, float maxHeightDifference)
    {
        if (!target) return;
        Vector3 feet = target.transform.position;
        for (int attempt = 0; attempt < 30; attempt++)
        {
            float angle = UnityEngine.Random.Range(0f, 2f * Mathf.PI), distance = UnityEngine.Random.Range(minDistance, maxDistance);
            Vector3 spot = feet + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * distance;
            if (Physics.Raycast(spot + Vector3.up * maxHeightDifference, Vector3.down, out RaycastHit ground, 2f * maxHeightDifference)) spot.y = ground.point.y;
            if (AnyoneCanSeePos(spot + (character.Center - transform.position))) continue;
            transform.position = spot;
            tpCounter = 0f;
            return;
        }
    }
}

public class Campfire : MonoBehaviour
{
    public Segment advanceToSegment;
    public bool Lit;
    public Vector3 Center() => transform.position;
}

public class MapHandler : MonoBehaviour
{
    public Segment currentSegment;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GoToSegment(Segment segment) { currentSegment = segment; }
}

/// <summary>The game's proximity fear music: louder as the nearest stalker comes within 60 m.</summary>
public class MyresAmbience : MonoBehaviour
{
    public AudioSource fearMusic;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        var local = Character.localCharacter;
        if (!fearMusic || !local) return;
        float nearest = float.PositiveInfinity;
        foreach (var s in FindObjectsByType<Scoutmaster>(FindObjectsSortMode.None)) nearest = Mathf.Min(nearest, Vector3.Distance(s.transform.position, local.transform.position));
        fearMusic.volume = Mathf.InverseLerp(60f, 10f, nearest);
        if (fearMusic.volume > 0f && !fearMusic.isPlaying) fearMusic.Play();
    }
}

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;
    public bool photosensitivity;
    void Awake() { instance = this; }
}

public class MainMenuMainPage : MonoBehaviour { }

/// <summary>Opens the mouth with the loudness of the sampled clip at its own playback position.</summary>
public class BingBongMouth : MonoBehaviour
{
    public AudioSource audioSource;
    public Animator animator;
    public string animValue = "Talk";
    public float timeOffset, timeMultiplier = 1f;
    public bool canPlay;
    AudioClip sampled;
    float sampledAt;

    public void SampleAudioClip(AudioClip clip) { sampled = clip; sampledAt = Time.unscaledTime; canPlay = true; }

    void Update()
    {
        if (!canPlay || !sampled || !animator) return;
        float position = timeOffset + (Time.unscaledTime - sampledAt) / timeMultiplier;
        var sample = new float[1];
        int index = Mathf.Clamp((int)(position * sampled.frequency), 0, sampled.samples - 1);
        sampled.GetData(sample, index);
        animator.SetFloat(animValue, Mathf.Abs(sample[0]));
    }
}

/// <summary>
/// The game's mirror. Its camera "renders" by filling the render texture with the ambient light,
/// which is all this stand-in knows of the room; the fields are the ones the editor would set.
/// </summary>
public class Mirror : MonoBehaviour
{
    private Camera mirrorCamera;
    private Transform mirrorTransform;
    private RenderTexture renderTexture;

    public void Initialize(Camera camera, Transform surface, RenderTexture texture) { mirrorCamera = camera; mirrorTransform = surface; renderTexture = texture; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate() { if (mirrorCamera && mirrorCamera.enabled) Rig.Fill(renderTexture, RenderSettings.ambientLight); }
}

public class MirrorCameraScript : MonoBehaviour
{
    private Camera cameraObject;
    private Renderer mirrorRenderer;
    private RenderTexture reflectionTexture;

    public void Initialize(Camera camera, Renderer surface, RenderTexture texture) { cameraObject = camera; mirrorRenderer = surface; reflectionTexture = texture; }
    void LateUpdate() { RenderMirror(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RenderMirror() { Rig.Fill(reflectionTexture, RenderSettings.ambientLight); }
}

/// <summary>Builds what the game's prefabs and scenes hold: a character rig and box meshes.</summary>
public static class Rig
{
    // Upright rest positions above the feet; Mid has no ragdoll part.
    static readonly Dictionary<BodypartType, Vector3> Rest = new Dictionary<BodypartType, Vector3>
    {
        [BodypartType.Hip] = new Vector3(0, 1f, 0), [BodypartType.Mid] = new Vector3(0, 1.18f, 0), [BodypartType.Torso] = new Vector3(0, 1.4f, 0),
        [BodypartType.Neck] = new Vector3(0, 1.55f, 0), [BodypartType.Head] = new Vector3(0, 1.7f, 0),
        [BodypartType.Arm_L] = new Vector3(-.2f, 1.5f, 0), [BodypartType.Elbow_L] = new Vector3(-.25f, 1.2f, 0), [BodypartType.Hand_L] = new Vector3(-.28f, .95f, 0),
        [BodypartType.Arm_R] = new Vector3(.2f, 1.5f, 0), [BodypartType.Elbow_R] = new Vector3(.25f, 1.2f, 0), [BodypartType.Hand_R] = new Vector3(.28f, .95f, 0),
        [BodypartType.Leg_L] = new Vector3(-.1f, .95f, 0), [BodypartType.Knee_L] = new Vector3(-.1f, .5f, 0), [BodypartType.Foot_L] = new Vector3(-.1f, .05f, 0),
        [BodypartType.Leg_R] = new Vector3(.1f, .95f, 0), [BodypartType.Knee_R] = new Vector3(.1f, .5f, 0), [BodypartType.Foot_R] = new Vector3(.1f, .05f, 0),
    };

    [ModuleInitializer]
    internal static void RegisterPrefabs()
    {
        PhotonNetwork.Prefabs["Character_Scoutmaster"] = (position, rotation) =>
        {
            Character c = Build("Scoutmaster", position, rotation);
            c.isScoutmaster = true;
            c.gameObject.AddComponent<Scoutmaster>();
            return c.gameObject;
        };
    }

    public static Character Build(string name, Vector3 feet, Quaternion rotation)
    {
        var go = new GameObject("Character_" + name);
        go.transform.SetPositionAndRotation(feet, rotation);
        var view = go.AddComponent<PhotonView>();
        view.OwnerActorNr = PhotonNetwork.LocalActorNr;
        view.ViewID = PhotonNetwork.AllocateViewID();
        var character = go.AddComponent<Character>();
        character.characterName = name;
        character.input = go.AddComponent<CharacterInput>();
        go.AddComponent<CharacterMovement>();
        go.AddComponent<CharacterClimbing>();
        character.refs.afflictions = go.AddComponent<CharacterAfflictions>();
        var ragdoll = character.refs.ragdoll = go.AddComponent<CharacterRagdoll>();
        foreach (var rest in Rest)
        {
            if (rest.Key == BodypartType.Mid) continue;
            var part = new GameObject(rest.Key.ToString()).AddComponent<Bodypart>();
            part.partType = rest.Key;
            part.transform.SetParent(go.transform, false);
            part.transform.localPosition = rest.Value;
            part.gameObject.AddComponent<Rigidbody>();
            part.gameObject.AddComponent<BoxCollider>().size = Vector3.one * .2f;
            ragdoll.partDict[rest.Key] = part;
            ragdoll.partList.Add(part);
        }
        var body = new GameObject("Body");
        body.transform.SetParent(go.transform, false);
        var skin = body.AddComponent<SkinnedMeshRenderer>();
        skin.sharedMesh = Box(new Vector3(0, .9f, 0), new Vector3(.5f, 1.8f, .3f));
        skin.localBounds = skin.sharedMesh.bounds;
        skin.sharedMaterials = new[] { new Material(Shader.Find("Universal Render Pipeline/Lit")) };
        return character;
    }

    public static Mesh Box(Vector3 center, Vector3 size)
    {
        var mesh = new Mesh();
        var corners = new Vector3[8];
        for (int i = 0; i < 8; i++) corners[i] = center + Vector3.Scale(size * .5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
        mesh.vertices = corners;
        mesh.uv = new Vector2[8];
        mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        mesh.RecalculateNormals();
        return mesh;
    }

    internal static void Fill(RenderTexture texture, Color color)
    {
        if (!texture || !texture.IsCreated()) return;
        Color32 c = color;
        for (int i = 0; i < texture.width * texture.height; i++) texture.pixels[i] = c;
    }
}
