/*
 * Adds an extension that drops a Vector3's z, keeping x and y.
 */
using UnityEngine;

public static class VectorExtensions
{
  public static Vector2 xy(this Vector3 vec)
  {
    return new Vector2(vec.x, vec.y);
  }
}
