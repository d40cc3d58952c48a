/*
 * Keeps a room-wide unlock flag in a Photon room custom property, and only the master client
 * writes it or the SetSuper value. Refresh drops cached state on leaving or changing rooms and
 * reloads the flag when this client becomes master. On the master, it also resets both values and
 * BeachWarning when the local character enters the airport.
 */
using Photon.Pun;

namespace PeakStalker;

internal static class HauntedSession
{
    const string Key = "peakStalker.mirrorUnlocked.v8";
    internal const string SuperKey = "peakStalker.superUntil.v8";

    static bool airport, hostUnlocked, wasMaster;
    static object room;
    internal static void Refresh()
    {
        if (!PhotonNetwork.InRoom) { airport = false; hostUnlocked = false; wasMaster = false; room = null; return; }
        if (!object.ReferenceEquals(room, PhotonNetwork.CurrentRoom)) { room = PhotonNetwork.CurrentRoom; airport = false; hostUnlocked = false; wasMaster = false; }
        // The property is read only on the step to master, so a client taking over as host starts
        // from the stored room value.
        if (PhotonNetwork.IsMasterClient && !wasMaster) hostUnlocked = Get();
        wasMaster = PhotonNetwork.IsMasterClient;
        var c = Character.localCharacter;
        if (!c) return;
        // airport holds the last seen value, so this reset runs once per airport entry, not on
        // every call.
        if (c.inAirport && !airport && PhotonNetwork.IsMasterClient) { hostUnlocked = false; Write(false); SetSuper(0d); BeachWarning.Clear(); }
        airport = c.inAirport;
    }
    internal static bool Unlocked => PhotonNetwork.InRoom && (PhotonNetwork.IsMasterClient ? hostUnlocked : Get());
    internal static void Unlock()
    {
        Refresh();
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
        hostUnlocked = true;
        Write(true);
    }
    static void Write(bool value)
    {
        var table = new ExitGames.Client.Photon.Hashtable(); table.Add(Key, value); PhotonNetwork.CurrentRoom.SetCustomProperties(table);
    }
    internal static void SetSuper(double until)
    {
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
        var table = new ExitGames.Client.Photon.Hashtable(); table.Add(SuperKey, until); PhotonNetwork.CurrentRoom.SetCustomProperties(table);
    }
    static bool Get() => PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(Key, out object v) && v is bool b && b;
}
