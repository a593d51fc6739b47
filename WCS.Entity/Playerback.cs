/*
 * Data contract for a client's replay request: the client, the replay time in seconds, a playback
 * speed that starts at 1, and a heartbeat time.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace WCS.Entity
{
    /// <summary>
    /// 回放控制类
    /// </summary>
    [DataContract]
    public class Playerback
    {
        /// <summary>
        /// The Order values 0 to 3 fix the sequence in which the members are serialized.
        /// </summary>
        [DataMember(Order =0)]
        public string ClientID { get; set; }
        /// <summary>
        /// 回放时间
        /// </summary>
        [DataMember(Order = 1)]
        public int Secondes { get; set; }
        /// <summary>
        /// 回放速度
        /// </summary>
        [DataMember(Order = 2)]
        public int Speed { get; set; }=1;
        /// <summary>
        /// 当前时间
        /// </summary>
        [DataMember(Order = 3)]
        public DateTime HeartBeat { get; set; }
    }
}
