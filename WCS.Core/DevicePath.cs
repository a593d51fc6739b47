/*
 * Finds routes between devices by treating each device's Targets as directed edges. GetPaths maps
 * every device code to its target codes, runs a depth-first search that collects every route
 * without repeated stations, and wraps each route in a DevicePath. GetPath keeps the route with
 * the fewest stations. Routes are stored as codes and turned into Device objects only when Points
 * is read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WCS.Core
{
    public class DevicePath
    {

        /// <summary>
        /// 起始位置
        /// </summary>
        public string From { get; set; } = "";
        /// <summary>
        /// 目标位置
        /// </summary>
        public string To { get; set; } = "";

        /// <summary>
        /// 全部站点,包括起始位置和目标位置
        /// </summary>
        private List<string> points = new List<string>();
        /// <summary>
        /// Each read looks the stored codes up again through Device.Find and returns a new list.
        /// </summary>
        public List<Device> Points
        {
            get
            {
                return points.Select(v => Device.Find(v)).ToList();
            }
        }

        /// <summary>
        /// 查找两点之间的所有可能路线
        /// </summary>
        /// <param name="from"></param>
        /// <param name="to"></param>
        /// <returns></returns>
        public static DevicePath[] GetPaths(string from, string to)
        {
            // ToDictionary needs every device code to be unique; a repeated code throws before any
            // search starts.
            var all = Device.All.ToDictionary(v => v.Code, v => v.Targets.Select(d => d.Code).ToList());
            var pathlist = new List<List<string>>();
            FindPaths(from, to, all, pathlist, new List<string>());

            // Removes the start code, so a stored route runs from the station after the start to
            // the destination: searching A to C over A→B→C finds [A,B,C] and stores [B,C].
            pathlist.ForEach(path => path.Remove(from));
            return pathlist.Select(v => new DevicePath() { From = from, To = to, points = v }).ToArray();
        }
        /// <summary>
        /// 返回两点之间的最佳路径
        /// </summary>
        /// <param name="from"></param>
        /// <param name="to"></param>
        /// <returns></returns>
        public static DevicePath GetPath(string from, string to)
        {
            // Routes are ranked by station count only; ties keep search order, and null comes back
            // when no route exists.
            return GetPaths(from, to).OrderBy(v => v.Points.Count).FirstOrDefault();
        }
        /// <summary>
        /// 递归查找两点之间的所有路径
        /// </summary>
        /// <param name="from"></param>
        /// <param name="to"></param>
        /// <param name="all"></param>
        /// <param name="pathList"></param>
        /// <param name="points"></param>
        static void FindPaths(string from, string to, Dictionary<string, List<string>> all, List<List<string>> pathList, List<string> points)
        {
            // Abandons a branch once it already holds more than 100 stations.
            if (points.Count > 100) return;
            points.Add(from);
            if (from == to)
            {
                // The list is stored as it is, because every deeper call works on its own copy and
                // never changes it.
                pathList.Add(points);
            }
            else
            {
                if (!all.ContainsKey(from))
                {
                    return;
                }
                foreach (var nextPoint in all[from])
                {
                    // Skipping stations already on the route keeps every route free of cycles.
                    if (points.Contains(nextPoint))
                        continue;
                    FindPaths(nextPoint, to, all, pathList, new List<string>(points));
                }
            }
        }

    }
}
