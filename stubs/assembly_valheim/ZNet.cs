// Stand-in for ZNet in Valheim's own assembly (assembly_valheim), which can't be had here. It holds
// only what ValheimPlugin.ReadPlayerCount finds by reflection; the server stand-in brings it up
// with the player count of its -players option.
public class ZNet
{
    private readonly int _players;

    // Like the game's ZNet, a new one becomes ZNet.instance.
    public ZNet(int players)
    {
        _players = players;
        instance = this;
    }

    public static ZNet instance { get; private set; }

    public int GetNrOfPlayers()
    {
        return _players;
    }
}
