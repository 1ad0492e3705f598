/// <summary>
/// Message classes exchanged with clients as JSON; every message derives from JsonPacket, whose
/// Type carries the class name and whose ContextID selects the client-side target. Public field
/// names are the JSON property names, so renaming a class or field changes the wire format.
/// </summary>
[System.Serializable]
public class JsonPacket
{
    /// <summary>
    /// Filled by PacketContext.SendAsync on output; on input, Session uses it to bind send queues.
    /// </summary>
    public int ContextID;
    public string Type;
}

public class AnimalAnnouncement : JsonPacket
{
    public int ClientAnimalId;
}

/// <summary>
/// AnimalData does not derive from JsonPacket, so it travels only inside other packets such as
/// GameStart.
/// </summary>
[System.Serializable]
public class AnimalData
{
    public int animalId;
    public float xCoord;
    public float yCoord;
    public int color;
    public int age;
    public Gender gender;
    public Species species;
    public Hobby hobby;
}

public class AnimalMovement : JsonPacket
{
    public float xCoord;
    public float yCoord;
}

public class BriefingScreen : JsonPacket
{
    public string Briefing;
    public string MainBriefing;
    public string SpeciesBriefing;
    public string VotingTopic;
}

public class GameStart : JsonPacket
{
    public string SessionID;
    public AnimalData[] Animals;
    public int MyIndex;
}

public class GroupMessage : JsonPacket
{
    public string Message;
    public int AnimalID;
}

public class PublicMessage : JsonPacket
{
    public string Message;
    public int AnimalID;
}

public class Handshake : JsonPacket
{
    /// <summary>
    /// May be null from the client, in which case WebHandshake uses an empty string; the reply
    /// carries the session's ID.
    /// </summary>
    public string SessionID;
}

public class JoinLobby : JsonPacket
{
    public string SessionID;
    public int LobbyID;
}

public class NextVote : JsonPacket
{
    public long TicksToVote;
}

public class Ping : JsonPacket
{
}

public class Pong : JsonPacket
{
    public int RandomNumber;
}

public class PrivateMessage : JsonPacket
{
    public string Message;
    public int AnimalID;
}

public class StartLobby : JsonPacket
{
    public int LobbyID;
}

public class VoteChoice : JsonPacket
{
    public int Choice;
}

public class VotingStart : JsonPacket
{
    public string Topic;
    public string[] Options;
    public int VotingTime;
}

public class VoteResult : JsonPacket
{
    public string Result;
}

public class UIMgrActive : JsonPacket
{
}
