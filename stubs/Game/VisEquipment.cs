// Stand-in for the game's VisEquipment (which body model and which worn items a character shows);
// written for this project.
using System;
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    /// <summary>One selectable body: its skinned mesh and its material (base texture under _MainTex).</summary>
    [Serializable]
    public class PlayerModel
    {
        public Mesh m_mesh;
        public Material m_baseMaterial;
    }

    private static readonly int MainTex = Shader.PropertyToID("_MainTex");

    public SkinnedMeshRenderer m_bodyModel;
    public PlayerModel[] m_models = new PlayerModel[0];

    private int m_modelIndex;
    // The worn items, kept as their name hashes, as the game keeps them.
    private int m_currentChestItemHash;
    private int m_currentLegItemHash;

    public int GetModelIndex() { return m_modelIndex; }

    /// <summary>Shows body model index: its mesh on the body renderer and its base texture on the body material.</summary>
    public void SetModel(int index)
    {
        if (m_models == null || index < 0 || index >= m_models.Length || m_models[index] == null) return;
        m_modelIndex = index;
        if (m_bodyModel == null) return;
        PlayerModel model = m_models[index];
        m_bodyModel.sharedMesh = model.m_mesh;
        Material[] mats = m_bodyModel.materials;
        if (mats != null && mats.Length > 0 && mats[0] != null && model.m_baseMaterial != null)
            mats[0].SetTexture(MainTex, model.m_baseMaterial.GetTexture(MainTex));
    }

    public void SetChestItem(string name) { m_currentChestItemHash = HashOf(name); }
    public void SetLegItem(string name) { m_currentLegItemHash = HashOf(name); }

    private static int HashOf(string name)
    {
        // No item is hash 0.
        return string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();
    }
}
