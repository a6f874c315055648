using System;
using System.Collections.Generic;
using Daltavio.Processes;

namespace WorldBuilder.Plugins
{
    /// <summary>
    /// Factories of extra steps that a location load runs at fixed points, in list order.
    /// </summary>
    public class LoadProcessHooks
    {
        public List<Func<Process>> PreLoadProcessHooks = new List<Func<Process>>();
        public List<Func<Process>> PostLoadLocationDataProcessHooks = new List<Func<Process>>();
        public List<Func<Process>> PostLoadLocationProcessHooks = new List<Func<Process>>();
        public List<Func<Process>> PostLoadAssetExportListProcessHooks = new List<Func<Process>>();
        public List<Func<Process>> PostLoadProcessHooks = new List<Func<Process>>();
    }
}
