// Stand-in for the glTFast glTF importer: a plain stand-in that reads a .gltf JSON document and makes one
// empty GameObject per node of a scene (no meshes, materials or transforms).
using System.Text.Json;
using System.Threading.Tasks;
using UnityEngine;

namespace GLTFast
{
    public class GltfImport
    {
        private JsonElement root;
        private bool loaded;

        /// <summary>
        /// This stub reads the bytes only as glTF JSON and has finished before it returns.
        /// glTFast's Load also accepts binary .glb data and loads the model asynchronously.
        /// </summary>
        public Task<bool> Load(byte[] data)
        {
            loaded = false;
            if (data == null) return Task.FromResult(false);
            try
            {
                using var document = JsonDocument.Parse(data);
                if (document.RootElement.ValueKind != JsonValueKind.Object) return Task.FromResult(false);
                root = document.RootElement.Clone();
                loaded = true;
            }
            catch (JsonException)
            {
                return Task.FromResult(false);
            }
            return Task.FromResult(true);
        }

        public int SceneCount => ArrayOf("scenes") is JsonElement scenes ? scenes.GetArrayLength() : 0;

        public Task<bool> InstantiateSceneAsync(Transform parent, int sceneIndex)
        {
            if (sceneIndex < 0 || sceneIndex >= SceneCount) return Task.FromResult(false);
            var scene = ArrayOf("scenes").Value[sceneIndex];
            if (scene.ValueKind == JsonValueKind.Object && scene.TryGetProperty("nodes", out var nodes)
                && nodes.ValueKind == JsonValueKind.Array)
            {
                foreach (var index in nodes.EnumerateArray())
                {
                    if (!CreateNode(index.GetInt32(), parent)) return Task.FromResult(false);
                }
            }
            return Task.FromResult(true);
        }

        private bool CreateNode(int index, Transform parent)
        {
            var all = ArrayOf("nodes");
            if (all == null || index < 0 || index >= all.Value.GetArrayLength()) return false;
            var node = all.Value[index];
            var name = node.ValueKind == JsonValueKind.Object && node.TryGetProperty("name", out var n)
                && n.ValueKind == JsonValueKind.String ? n.GetString() : "Node-" + index;
            var go = new GameObject(name);
            go.transform.SetParent(parent);
            if (node.ValueKind == JsonValueKind.Object && node.TryGetProperty("children", out var children)
                && children.ValueKind == JsonValueKind.Array)
            {
                foreach (var child in children.EnumerateArray())
                {
                    if (!CreateNode(child.GetInt32(), go.transform)) return false;
                }
            }
            return true;
        }

        private JsonElement? ArrayOf(string property) =>
            loaded && root.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.Array
                ? value : null;
    }
}
