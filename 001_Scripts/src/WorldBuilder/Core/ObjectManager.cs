using System.Collections.Generic;
using UnityEngine;
using WorldBuilder.Core.Components;

namespace WorldBuilder.Core
{
    /// <summary>
    /// Knows the objects of the location, through their ObjectIdentifierData. The last one awoken is
    /// the Instance.
    /// </summary>
    public class ObjectManager : MonoBehaviour
    {
        public static ObjectManager Instance { get; private set; }

        public List<ObjectIdentifierData> Objects { get; } = new List<ObjectIdentifierData>();

        private void Awake()
        {
            Instance = this;
        }

        public void ClearAllObjects()
        {
            foreach (ObjectIdentifierData objectData in Objects.ToArray())
            {
                Destroy(objectData.gameObject);
            }

            Objects.Clear();
        }
    }
}
