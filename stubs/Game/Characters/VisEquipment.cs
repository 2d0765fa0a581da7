// Stand-in for the game's VisEquipment: what a character visibly wears and looks like. Nothing is
// drawn; the chosen items and looks are kept so the host can show them.
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    public Player m_playerComponent;

    public int m_modelIndex;
    public Vector3 m_skinColor = Vector3.one;
    public Vector3 m_hairColor = Vector3.one;
    public int m_hairItem;
    public int m_beardItem;

    // Prefab names of the worn items, "" for an empty slot.
    public string m_rightItem = "";
    public string m_leftItem = "";
    public string m_chestItem = "";
    public string m_legItem = "";
    public string m_helmetItem = "";
    public string m_shoulderItem = "";
    public string m_utilityItem = "";

    public void SetModel(int index) => m_modelIndex = index;
    public void SetSkinColor(Vector3 color) => m_skinColor = color;
    public void SetHairColor(Vector3 color) => m_hairColor = color;
    // Items go by the hash of their prefab name, as they are stored in the ZDO.
    public void SetHairItem(int hash) => m_hairItem = hash;
    public void SetBeardItem(int hash) => m_beardItem = hash;

    private GameObject m_rightModel, m_leftModel;

    public void SetRightItem(string name) => m_rightItem = Attach(name, m_rightItem, ref m_rightModel);
    public void SetLeftItem(string name) => m_leftItem = Attach(name, m_leftItem, ref m_leftModel);

    // A held item whose prefab has a model to show in hand (a child named "attach") gets a copy
    // of it on the body, so parts of the model that follow the wielder (a crossbow's bolt) live.
    private string Attach(string name, string was, ref GameObject model)
    {
        if (name == was) return name;
        if (model) Destroy(model);
        GameObject prefab = name != "" && ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        Transform attach = prefab ? prefab.transform.Find("attach") : null;
        model = attach ? Instantiate(attach.gameObject, transform, false) : null;
        return name;
    }

    public void SetChestItem(string name) => m_chestItem = name;
    public void SetLegItem(string name) => m_legItem = name;
    public void SetHelmetItem(string name) => m_helmetItem = name;
    public void SetShoulderItem(string name) => m_shoulderItem = name;
    public void SetUtilityItem(string name) => m_utilityItem = name;
}
