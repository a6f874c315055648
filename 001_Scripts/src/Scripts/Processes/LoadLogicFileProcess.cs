/*
 * When the logic file exists, this process step creates a LogicRunner GameObject, loads the file
 * into it using the first DeserializationReferenceProvider found in the scene, and switches its
 * tree to running; otherwise it logs a warning. Either way it reports full progress and finishes
 * after one frame.
 */
using System.Collections;
using System.IO;
using Daltavio.Processes;
using Scripts.Serialization;
using UnityEngine;
using WorldBuilder.Nodes;

namespace Scripts.Processes
{
    public class LoadLogicFileProcess : Process
    {
        private readonly string m_LogicFilePath;

        public LoadLogicFileProcess(string logicFilePath) : base("Load Logic File")
        {
            m_LogicFilePath = logicFilePath;
        }
        
        protected override IEnumerator ProcessFunc()
        {
            if (File.Exists(m_LogicFilePath))
            {
                var go = new GameObject("LogicRunner");
                var runner = go.AddComponent<LogicRunner>();
                var referenceProvider = Object.FindFirstObjectByType<DeserializationReferenceProvider>();
                runner.LoadLogicFileLocal(m_LogicFilePath, referenceProvider, out _);
                runner.SetRunTree(true);
            }
            else
            {
                Debug.LogWarning($"Logic file not found at {m_LogicFilePath}.");
            }

            ChangeProgress(1f);
            yield return null;
        }
        
    }
}
