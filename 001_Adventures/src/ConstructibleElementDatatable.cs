using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Serialization;
using Steamworks;
using UnityEngine;

public class ConstructibleElementDatatable : Datatable<ConstructibleElement>, IDatatable<ConstructibleElement>, IConstructibleElementDatatable
{
  private Dictionary<StaticString, List<ConstructibleElement>> constructibleElementsByCategory = new Dictionary<StaticString, List<ConstructibleElement>>();

  /// <summary>
  /// Returns a copy of the keys in dictionary order. A category exists only once an element has
  /// been added to it.
  /// </summary>
  public StaticString[] GetCategories()
  {
    StaticString[] categories = new StaticString[this.constructibleElementsByCategory.Keys.Count];
    this.constructibleElementsByCategory.Keys.CopyTo(categories, 0);
    return categories;
  }

  /// <summary>
  /// Returns null, not an empty array, for an unknown category. A found list is copied.
  /// </summary>
  public ConstructibleElement[] GetConstructibleElementsByCategory(StaticString category)
  {
    List<ConstructibleElement> categoryElements;
    if (this.constructibleElementsByCategory.TryGetValue(category, out categoryElements))
      return categoryElements.ToArray();
    return null;
  }

  /// <summary>
  /// Keeps the category index consistent with the base table when the same Name is loaded again,
  /// for example by a later file. The older entry is removed and the new one is appended, so a
  /// redefined element moves to the end of its category list. A null Category makes the dictionary
  /// lookup throw.
  /// </summary>
  protected override void AddElement(ConstructibleElement dataElement)
  {
    base.AddElement(dataElement);
    List<ConstructibleElement> constructibleElementList;
    if (!this.constructibleElementsByCategory.TryGetValue(dataElement.Category, out constructibleElementList))
    {
      constructibleElementList = new List<ConstructibleElement>();
      this.constructibleElementsByCategory.Add(dataElement.Category, constructibleElementList);
    }
    // Matching is by Name only. An element whose Category changed on redefinition stays listed
    // under its old category as well.
    ConstructibleElement constructibleElement = constructibleElementList.Find(constructible => constructible.Name == dataElement.Name);
    if (null != constructibleElement)
      constructibleElementList.Remove(constructibleElement);
    constructibleElementList.Add(dataElement);
  }
}
