using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Serialization;
using Steamworks;
using UnityEngine;

public class AchievementElementDatatable : Datatable<AchievementDatatableElement>, IDatatable<AchievementDatatableElement>, IAchievementElementDatatable
{
  private Dictionary<StaticString, List<AchievementDatatableElement>> achievementElementsByCategory = new Dictionary<StaticString, List<AchievementDatatableElement>>();

  /// <summary>
  /// Returns a copy of the keys in dictionary order. Categories appear only after at least one
  /// element has been added.
  /// </summary>
  public StaticString[] GetCategories()
  {
    StaticString[] categories = new StaticString[this.achievementElementsByCategory.Keys.Count];
    this.achievementElementsByCategory.Keys.CopyTo(categories, 0);
    return categories;
  }

  /// <summary>
  /// Returns null, not an empty array, for a category that has no elements. Callers must check for
  /// it. A found list is copied, so changing the result does not touch the index.
  /// </summary>
  public AchievementDatatableElement[] GetElementsByCategory(StaticString category)
  {
    List<AchievementDatatableElement> categoryElements;
    if (this.achievementElementsByCategory.TryGetValue(category, out categoryElements))
      return categoryElements.ToArray();
    return null;
  }

  /// <summary>
  /// Called for each element as it is loaded. The category index only skips an element already in
  /// the list, which is decided by the element's own equality. ConstructibleElementDatatable
  /// instead replaces entries that share a Name. A null Category makes the dictionary lookup throw.
  /// </summary>
  protected override void AddElement(AchievementDatatableElement dataElement)
  {
    base.AddElement(dataElement);
    List<AchievementDatatableElement> achievementDatatableElementList;
    if (!this.achievementElementsByCategory.TryGetValue(dataElement.Category, out achievementDatatableElementList))
    {
      achievementDatatableElementList = new List<AchievementDatatableElement>();
      this.achievementElementsByCategory.Add(dataElement.Category, achievementDatatableElementList);
    }
    if (achievementDatatableElementList.Contains(dataElement))
      return;
    achievementDatatableElementList.Add(dataElement);
  }
}
