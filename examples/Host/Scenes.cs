using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering.Universal;

/// <summary>The scenes the example and the tests run: built as the game's scenes would hold them.</summary>
public static class Scenes
{
    public static Character Player(string name, Vector3 feet, bool local)
    {
        Character player = Rig.Build(name, feet, Quaternion.identity);
        if (local) Character.localCharacter = player;
        else player.GetComponent<PhotonView>().OwnerActorNr = PhotonNetwork.LocalActorNr + 1;
        return player;
    }

    public static MeshRenderer Box(string name, Vector3 center, Vector3 size, bool solid = true)
    {
        var go = new GameObject(name);
        go.transform.position = center;
        go.AddComponent<MeshFilter>().sharedMesh = Rig.Box(Vector3.zero, size);
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = new[] { new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = name } };
        if (solid) go.AddComponent<BoxCollider>().size = size;
        return renderer;
    }

    /// <summary>
    /// The airport, hosted: the local player at the origin facing a mirror 3 m ahead, a basketball
    /// court 14 m away with its gate fence beyond, a floor, lights and some furniture.
    /// </summary>
    public static Character Airport()
    {
        PhotonNetwork.CreateRoom("airport");
        Character player = Player("Scout", Vector3.zero, true);
        player.inAirport = true;

        var eye = new GameObject("Main Camera") { tag = "MainCamera" };
        eye.AddComponent<Camera>();
        eye.AddComponent<UniversalAdditionalCameraData>();
        eye.transform.SetParent(player.transform, false);
        eye.transform.localPosition = new Vector3(0, 1.6f, 0);

        Box("Floor", new Vector3(0, -.5f, 10), new Vector3(80, 1, 80));
        Box("CheckInCounter", new Vector3(-6, .6f, 2), new Vector3(4, 1.2f, 1));
        Box("WaitingBench", new Vector3(5, .3f, -2), new Vector3(3, .6f, .8f));
        new GameObject("BasketballCourt").transform.position = new Vector3(0, 0, 14);
        Box("CourtGateFence", new Vector3(0, 1.5f, 24), new Vector3(8, 3, .2f));

        var sun = new GameObject("Sun").AddComponent<Light>();
        sun.type = LightType.Directional;
        new GameObject("CeilingLamp").AddComponent<Light>().transform.position = new Vector3(0, 4, 3);
        RenderSettings.ambientLight = new Color(.55f, .5f, .45f);

        var texture = new RenderTexture(256, 256, 16);
        texture.Create();
        MeshRenderer surface = Box("MirrorSurface", new Vector3(0, 1.5f, 3), new Vector3(2, 2, .05f), false);
        surface.sharedMaterials[0].SetTexture("_BaseMap", texture);
        var mirrorCamera = new GameObject("MirrorCamera").AddComponent<Camera>();
        mirrorCamera.transform.SetPositionAndRotation(new Vector3(0, 1.5f, 3), Quaternion.LookRotation(Vector3.back, Vector3.up));
        mirrorCamera.aspect = 1f;
        surface.gameObject.AddComponent<Mirror>().Initialize(mirrorCamera, surface.transform, texture);
        return player;
    }

    public static readonly Vector3 Shore = new Vector3(1000, 0, 0);

    /// <summary>
    /// Moves the players out of the airport onto the beach, as the game does when the run starts:
    /// sand to stand on, the beach fire, a lit campfire 60 m up the shore and the native
    /// Scoutmaster placed below the players.
    /// </summary>
    public static Scoutmaster Beach(params Character[] players)
    {
        Box("Sand", Shore + new Vector3(0, -.5f, 0), new Vector3(400, 1, 400));
        Fire(Shore + new Vector3(0, 0, -6), Segment.Beach);
        Fire(Shore + new Vector3(0, 0, 60), Segment.Tropics);
        for (int i = 0; i < players.Length; i++)
        {
            players[i].inAirport = false;
            players[i].transform.position = Shore + new Vector3(4 * i, 0, 0);
        }
        GameObject native = PhotonNetwork.InstantiateRoomObject("Character_Scoutmaster", Shore + new Vector3(0, -150, 0), Quaternion.identity);
        return native.GetComponent<Scoutmaster>();
    }

    public static Campfire Fire(Vector3 at, Segment segment)
    {
        var fire = new GameObject("Campfire").AddComponent<Campfire>();
        fire.transform.position = at;
        fire.advanceToSegment = segment;
        fire.Lit = true;
        return fire;
    }

    /// <summary>Walks a character toward a point for this frame.</summary>
    public static void Walk(Character c, Vector3 to)
    {
        Vector3 d = to - c.transform.position;
        d.y = 0;
        d = d.sqrMagnitude > .01f ? d.normalized : Vector3.zero;
        c.input.movementInput = new Vector2(d.x, d.z);
    }
}
