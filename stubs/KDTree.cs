// Stand-in for the MapWindow 6 host's KD tree: a plain search over the stored keys.
using System.Collections.Generic;
using System.Linq;

namespace MapWindow.Analysis.Topology.KDTree
{
    public class KDTree
    {
        private readonly int k;
        private readonly List<KeyValuePair<double[], object>> entries = new List<KeyValuePair<double[], object>>();

        public KDTree(int k) { this.k = k; }

        public void Insert(double[] key, object value) { entries.Add(new KeyValuePair<double[], object>(key, value)); }

        // The n stored values nearest to key, nearest first.
        public object[] Nearest(double[] key, int n)
        {
            return entries.OrderBy(e => Enumerable.Range(0, k).Sum(i => (e.Key[i] - key[i]) * (e.Key[i] - key[i])))
                .Take(n).Select(e => e.Value).ToArray();
        }
    }
}
