using System;
using System.Collections.Generic;
using Daltavio.Processes;

namespace WorldBuilder.Plugins
{
    /// <summary>
    /// Factories of extra steps that a location save runs at fixed points, in list order.
    /// </summary>
    public class SaveProcessHooks
    {
        public List<Func<Process>> PreSaveProcessHooks = new List<Func<Process>>();
        public List<Func<Process>> PostSaveLocationDataProcessHooks = new List<Func<Process>>();
        public List<Func<Process>> PostSaveLocationProcessHooks = new List<Func<Process>>();
        public List<Func<Process>> PostSaveProcessHooks = new List<Func<Process>>();
    }
}
