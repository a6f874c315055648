/*
 * Process step that replaces a scene by name: it unloads the scene if it is already loaded, loads
 * it additively, then makes it the active scene, reporting progress at 0.1, 0.2 and 1.
 */
using System.Collections;
using Daltavio.Processes;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Scripts.Processes
{
    public class LoadSceneProcess : Process
    {
        private readonly string m_SceneName;
        
        public LoadSceneProcess(string sceneName) : base($"Load Scene: {sceneName}")
        {
            m_SceneName = sceneName;
        }
        
        protected override IEnumerator ProcessFunc()
        {
            var scene = SceneManager.GetSceneByName(m_SceneName);
            // Unloading first keeps the additive load from creating a second copy of the same
            // scene.
            if (scene.IsValid() && scene.isLoaded)
            {
                yield return SceneManager.UnloadSceneAsync(scene);
            }

            ChangeProgress(0.1f);
            var loadSceneOperation = SceneManager.LoadSceneAsync($"{m_SceneName}", LoadSceneMode.Additive);
            loadSceneOperation.allowSceneActivation = true;
            yield return loadSceneOperation;
            ChangeProgress(0.2f);

            // The handle is fetched again because the one taken before loading refers to the scene
            // as it was then. Making the scene active puts GameObjects created later into it by
            // default.
            scene = SceneManager.GetSceneByName(m_SceneName);
            SceneManager.SetActiveScene(scene);
            ChangeProgress(1f);
        }
    }
}
