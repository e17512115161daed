/*
 * A named, weighted set of car prefabs that Game picks from.
 */
using UnityEngine;

[System.Serializable]
public class CarGroup
{
    public string Name;

    public Car[] Prefabs;

    public float Weight;
}
