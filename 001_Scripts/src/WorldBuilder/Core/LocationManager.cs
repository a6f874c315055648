/*
 * Static holder of the current location. ChangeCurrentLocation stores the location before raising
 * OnLocationLoaded, so handlers already see the new CurrentLocation, then logs its name.
 */
using System;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.SceneManagement;
using WorldBuilder.Nodes;

namespace WorldBuilder.Core
{
    public static class LocationManager
    {
        public static Location CurrentLocation => m_CurrentLocation;
        private static Location m_CurrentLocation;
        
        public static event Action<ILocation> OnLocationLoaded;

        public static void ChangeCurrentLocation(Location location)
        {
            m_CurrentLocation = location;
            OnLocationLoaded?.Invoke(location);
            Debug.Log($"Location Loaded: {location.Name}");
        }
    }
}
