/*
 * Keeps one Channel per thread in a static map; a Channel's ToString joins its World, Stage,
 * System and Item with dashes. GetChannel uses the indexer, so it throws KeyNotFoundException on a
 * thread that never called SetChannel.
 */
using System.Collections.Concurrent;
using System.Threading;

namespace WCS.Core
{
    internal static class ThreadChannels
    {
        static ConcurrentDictionary<Thread, Channel> Channels = new();
        public static void SetChannel(Channel channel)
        {
            Channels[Thread.CurrentThread] = channel;
        }
        public static Channel GetChannel()
        {
            return Channels[Thread.CurrentThread];
        }
    }
    public class Channel
    {
        public override string ToString()
        {
            return $"{World}-{Stage}-{System}-{Item}";
        }

        public string World = "";
        public string Stage = "";
        public string System = "";
        public string Item = "";
    }
}
