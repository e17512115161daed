using System;
using System.Collections.Generic;
using System.Linq;

public static class EnumExtensions 
{
  /// <summary>
  /// Test whether the Enum value is included in the list
  /// </summary>
  public static bool In (this System.Enum value, params System.Enum[] values)
  {
    for (int i = 0; i < values.Length; i++)
    {
      if (object.Equals(values[i], value))
      {
        return true;
      }
    }
    return false;
    }

  /// <summary>
  /// Extension method to check that a value is included in the specified flags.
  /// </summary>
  public static bool HasFlag(this Enum val, Enum test)
  {
    // Non-zero when any bit is shared, not only when all bits of test are set.
    return (Convert.ToInt32(val) & Convert.ToInt32(test)) > 0;
  }

  /// <summary>
  /// https://stackoverflow.com/questions/7934480/how-get-a-list-of-bits-set-in-a-c-sharp-enum-with-flags-attribute-type
  /// Decompse the enumeration flags into its individual components. 
  /// </summary>
  public static IEnumerable<Enum> GetFlags(this Enum value)
  {
    return GetFlags(value, Enum.GetValues(value.GetType()).Cast<Enum>().ToArray());
  }

  /// <summary>
  /// Decomposes <i>value</i> into its absolute individual components.
  /// Only components for which a name is defined in the Enum definition are returned.
  /// </summary>
  public static IEnumerable<Enum> GetIndividualFlags(this Enum value)
  {
    return GetFlags(value, GetFlagValues(value.GetType()).ToArray());
  }

  /// <summary>
  /// Takes the largest values first and subtracts each match, so leftover bits mean the value can't
  /// be fully named and nothing is returned.
  /// </summary>
  private static IEnumerable<Enum> GetFlags(Enum value, Enum[] values)
  {
    ulong bits = Convert.ToUInt64(value);
    List<Enum> results = new List<Enum>();
    for (int i = values.Length - 1; i >= 0; i--)
    {
      ulong mask = Convert.ToUInt64(values[i]);
      // A zero member at index 0 is skipped during decomposition; it is returned only when the
      // value itself is 0.
      if (i == 0 && mask == 0L)
        break;
      if ((bits & mask) == mask)
      {
        results.Add(values[i]);
        bits -= mask;
      }
    }
    if (bits != 0L)
      return Enumerable.Empty<Enum>();
    if (Convert.ToUInt64(value) != 0L)
      return results.Reverse<Enum>();
    if (bits == Convert.ToUInt64(value) && values.Length > 0 && Convert.ToUInt64(values[0]) == 0L)
      return values.Take<Enum>(1);
    return Enumerable.Empty<Enum>();
  }

  /// <summary>
  /// Yields only members with a single bit set, assuming values come in ascending order.
  /// </summary>
  private static IEnumerable<Enum> GetFlagValues(Type enumType)
  {
    ulong flag = 0x1;
    foreach (var value in Enum.GetValues(enumType).Cast<Enum>())
    {
      ulong bits = Convert.ToUInt64(value);
      if (bits == 0L)
        continue; // skip the zero value
      while (flag < bits) flag <<= 1;
      if (flag == bits)
        yield return value;
    }
  }
}
