/*
 * Holds one scenario's briefing texts, voting options and timings, and builds the BriefingScreen
 * packet and a debug string from them.
 */
using System.Text.Json;
using System.Net.WebSockets;
public class Scenario
{
    public string MainBriefing { get; set; }
    public string[] SpeciesBriefing { get; set; }

    public string[] VotingOptions { get; set; }

    public string[] VotingTopic { get; set; }

    public int VotingTime { get; set; }

    public int PreVotingTime { get; set; }

    public string[] VoteResults { get; set; }

    /// <summary>
    /// Joins all options but the last with ", " and puts the last after "\n\n of \n\n"; e.g. A, B,
    /// C gives "A, B, \n\n of \n\nC", one option gives "\n\n of \n\nA", and none gives an empty
    /// string.
    /// </summary>
    public string OptionsToString()
    {
        string options = "";
        for (int i = 0; i < VotingOptions.Length; i++)
        {
            if (i == VotingOptions.Length - 1)
            {
                options = options + "\n\n of \n\n" + VotingOptions[i];
            }
            else
            {
                options = options + VotingOptions[i] + ", ";
            }

        }

        return options;
    }

    public BriefingScreen ToBriefing(int species)
    {
        BriefingScreen Briefing = new BriefingScreen();
        // species indexes SpeciesBriefing and must be in range; only the first VotingTopic entry
        // is used.
        Briefing.Briefing = MainBriefing + SpeciesBriefing[species] + " " + VotingTopic[0] + " Onze opties zijn: " + OptionsToString() + "?";

        Briefing.MainBriefing = MainBriefing;
        Briefing.SpeciesBriefing = SpeciesBriefing[species];      
        Briefing.VotingTopic = VotingTopic[0] + "\n Onze opties zijn: \n" + OptionsToString() + "?";
       
        return Briefing;
    }

    public string ToString()
    {
        // PreVotingTime and VoteResults are not included.
        return ("Briefing: " + MainBriefing + "\n" + string.Join("\n", SpeciesBriefing) + "\nVoting Options: " + string.Join(", ", VotingOptions) + "\nVoting Topic: " + string.Join("\n", VotingTopic) + "\nVotingTime: " + VotingTime + "\n");
    }
}
