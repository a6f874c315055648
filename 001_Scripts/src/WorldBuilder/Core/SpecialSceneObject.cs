/*
 * Scene objects the editor can select. The start point marker copies its pose into the current
 * location's start point data while selected, and the sun applies a location's SunData to its
 * Light.
 */
using System.Collections;
using Unity.Mathematics;
using UnityEngine;

namespace WorldBuilder.Core
{
    public abstract class SpecialSceneObject : MonoBehaviour
    {
        public abstract void StartSelection();
        public abstract void EndSelection();
    }
    public class StartPointComponent : SpecialSceneObject
    {
        private Coroutine m_SelectionCoroutine;
        
        /// <summary>
        /// Rotation is applied as Euler angles in degrees.
        /// </summary>
        public void SetStartPoint(StartPointData startPointData)
        {
            transform.position = startPointData.Position;
            transform.rotation = Quaternion.Euler(startPointData.Rotation);
        }
        
        public override void StartSelection()
        {
            // The null check stops a second selection from starting a second saving coroutine.
            if(m_SelectionCoroutine == null)
                m_SelectionCoroutine = StartCoroutine(SelectedCorroutine());
        }

        public override void EndSelection()
        {
            if (m_SelectionCoroutine != null)
            {
                StopCoroutine(m_SelectionCoroutine);
                m_SelectionCoroutine = null;
            }
            // Saves once more after stopping, so the pose at the moment of deselection is kept
            // even if it changed after the last per-frame save.
            Save();
        }

        /// <summary>
        /// Requires LocationManager.CurrentLocation to be set. eulerAngles come back in the 0 to
        /// 360 range, so a yaw loaded as -30 is saved as 330.
        /// </summary>
        private void Save()
        {
            LocationManager.CurrentLocation.LocationData.StartPointData.Position = (float3)transform.position;
            LocationManager.CurrentLocation.LocationData.StartPointData.Rotation = (float3)transform.rotation.eulerAngles;
        }

        private IEnumerator SelectedCorroutine()
        {
            while (true)
            {
                Save();
                yield return null;
            }
        }
    }

    [RequireComponent(typeof(Light))]
    public class SunComponent : MonoBehaviour
    {
        private Light m_Light;

        private void Awake()
        {
            m_Light = GetComponent<Light>();
        }

        /// <summary>
        /// Returns without changes for null data, or when Awake has not yet cached the Light.
        /// </summary>
        public void ApplyLocationSunData(SunData sunData)
        {
            if (sunData == null)
            {
                return;
            }
            if (m_Light == null)
            {
                return;
            }
            m_Light.color = sunData.Color;
            m_Light.intensity = sunData.Intensity;
            var rotation = new Vector3(sunData.XAngle, sunData.YAngle, 0);
            transform.rotation = Quaternion.Euler(rotation);
        }
    }
}
