/*
 * Keeps chat messages in memory in three stores: one conversation per pair of players, one queue
 * per group name, and one public queue. Each entry holds the whole seconds since this instance was
 * created, the sender id and the text. Concurrent collections let the On*Message methods be called
 * from several threads at once. Dump walks all three stores and renders them as one text log, with
 * start and end markers around each conversation.
 */
using System;
using System.Collections.Concurrent;
using System.Text;

namespace DiermocratieServer.Game
{
    public class ChatHistory
    {
        private readonly DateTime mStart = DateTime.Now;

        private readonly ConcurrentDictionary<(int, int), ConcurrentQueue<(int, int, string)>> mPrivateMessages =
            new ConcurrentDictionary<(int, int), ConcurrentQueue<(int, int, string)>>();
        private readonly ConcurrentDictionary<string, ConcurrentQueue<(int, int, string)>> mGroupMessages =
            new ConcurrentDictionary<string, ConcurrentQueue<(int, int, string)>>();
        private readonly ConcurrentQueue<(int, int, string)> mPublicMessages = new ConcurrentQueue<(int, int, string)>();

        /// <summary>
        /// Truncates to whole seconds, so messages sent within the same second get the same stamp.
        /// </summary>
        private int SecondsSinceStart => (int) (DateTime.Now - mStart).TotalSeconds;

        public void OnPrivateMessage(int from, int to, string txt)
        {
            (int a, int b) key = from < to ? (from, to) : (to, from);
            var queue = mPrivateMessages.GetOrAdd(key, _ => new ConcurrentQueue<(int, int, string)>());
            queue.Enqueue((SecondsSinceStart, from, txt));
        }

        public void OnGroupMessage(int from, string toGroup, string txt)
        {
            var queue = mGroupMessages.GetOrAdd(toGroup, _ => new ConcurrentQueue<(int, int, string)>());
            queue.Enqueue((SecondsSinceStart, from, txt));
        }

        public void OnPublicMessage(int from, string txt)
        {
            mPublicMessages.Enqueue((SecondsSinceStart, from, txt));
        }

        public string Dump
        {
            get
            {
                var sb = new StringBuilder();

                // The conversations come out in the dictionary's order, not in the order they
                // started.
                foreach (var (key, queue) in mPrivateMessages)
                {
                    var (lowerID, higherID) = key;
                    // The sender is in each line.
                    sb.AppendLine($"-- START PRIVATE CHAT #{lowerID}, #{higherID} --");
                    // Enumerating a ConcurrentQueue walks a snapshot, so messages added while Dump
                    // runs may be missing from this output.
                    foreach (var (dt, from, txt) in queue)
                    {
                        sb.AppendLine($"[{dt}s] #{from} {txt}");
                    }
                    sb.AppendLine($"-- END PRIVATE CHAT --");
                }

                foreach (var (groupName, queue) in mGroupMessages)
                {
                    sb.AppendLine($"-- START GROUP CHAT '{groupName}' --");
                    foreach (var (dt, from, txt) in queue)
                    {
                        sb.AppendLine($"[{dt}s] #{from}: {txt}");
                    }

                    sb.AppendLine($"-- END GROUP CHAT --");
                }

                sb.AppendLine($"-- START PUBLIC CHAT --");
                foreach (var (dt, from, txt) in mPublicMessages)
                {
                    sb.AppendLine($"[{dt}s] #{from}: {txt}");
                }

                sb.AppendLine($"-- END PUBLIC CHAT --");

                return sb.ToString();
            }
        }
    }
}
