/*
 * A list of nullable doubles with front and back add and remove methods, used as the value history
 * queue of SoftBoundsMemoryAVT.
 */
using System.Collections.Generic;

public class doubleContainer : List<double?>{

    public doubleContainer()
    {
    }

    public void AddLast(double? item)
    {
        this.Add(item);
    }

    public void AddFirst(double? item)
    {
        this.Insert(0, item);
    }

    public double? RemoveFirst()
    {
        // Throws on an empty list, so callers must check Count first.
        double? result = this[0];
        this.RemoveAt(0);
        return result;
    }

    public double?[] ToArray(double?[] a)
    {
        return this.ToArray();
    }
}
