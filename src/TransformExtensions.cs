using UnityEngine;

/**
 * extension methods on transforms 
 */
public static class TransformExtensions 
{
  /**
   * get the bounding volume of the the object and any children
   *
   * includeSelf parameter defines whether the current container's bounds should be included
   *
   * maxDepth parameter limits how far into the child hierarchy the method will operate - 
   * the current transform bounds are always included, so a maxDepth of 0 only sees the current transforms
   * bounds
   */
  public static Bounds GetBounds(this Transform transform, bool includeSelf = true, int maxDepth = 5)
  {
    bool firstBounds = false;

    // Empty bounds at the object's position are returned when nothing contributes.
    Bounds bounds = new Bounds(transform.position, Vector3.zero);

    // ignore inactive gameobjects
    if (!transform.gameObject.activeInHierarchy)
      return bounds;

    if (includeSelf)
    {
      // The first collider or renderer found replaces the placeholder bounds rather than enlarging
      // them.
      if (transform.GetComponent<Collider>() != null)
      {
        if (!firstBounds)
        {
          firstBounds = true;
          bounds = transform.GetComponent<Collider>().bounds;
        }
        else
        {
          bounds.Encapsulate(transform.GetComponent<Collider>().bounds);
        }
      }

      if (transform.GetComponent<Renderer>() != null)
      {
        if (!firstBounds)
        {
          firstBounds = true;
          bounds = transform.GetComponent<Renderer>().bounds;
        }
        else
        {
          bounds.Encapsulate(transform.GetComponent<Renderer>().bounds);
        }
      }
    }

    if (maxDepth > 0)
    {
      // buble through children 

      int nextMaxDepth = maxDepth - 1;

      for (int i = 0; i < transform.childCount; i++)
      {
        Transform thisChild = transform.GetChild(i);
        if (!thisChild.gameObject.activeInHierarchy)
          continue;

        // Children always include their own components, whatever includeSelf says.
        var childBounds = thisChild.GetBounds(true, nextMaxDepth);
        if (!firstBounds)
        {
          firstBounds = true;
          bounds = childBounds;
        }
        else
        {
          bounds.Encapsulate(childBounds);
        }
      }
    }

    return bounds;
  }

  /**
   * gets the root path of a Transform
   */
  public static string GetPath(this Transform current)
  {
    // Returns a path such as "/Root/Child" that starts at the scene root.
    if (current.parent == null)
      return "/" + current.name;
    return GetPath(current.parent) + "/" + current.name;
  }
}
