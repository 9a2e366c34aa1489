/*
 * Holds a squadron formation as an array of 3D offsets, read from XML "Offset" elements whose X, Y
 * and Z attributes map onto a vector, and reports the per-axis bounds of those offsets.
 */
using UnityEngine;
using System.Xml.Serialization;

[System.Serializable]
public class BattleSquadronFormation
{
	[XmlElement(Type = typeof(FormationOffset), ElementName = "Offset")]
	public FormationOffset[] Offsets { get; private set; }

	[System.Serializable]
    public class FormationOffset
	{
		/// <summary>
		/// The X, Y and Z properties write into this field's components one at a time, which works
		/// because the field itself is assigned, not a copy.
		/// </summary>
		Vector3 offset = new Vector3();

		[XmlIgnore]
		public Vector3 Offset
        {
            get { return offset; }
        }

		[XmlAttribute("X")]
        public float XmlSerializableX
        {
            get { return offset.x; }
            set { offset.x = value; }
        }

		[XmlAttribute("Y")]
        public float XmlSerializableY
        {
            get { return offset.y; }
            set { offset.y = value; }
        }

		[XmlAttribute("Z")]
        public float XmlSerializableZ
        {
            get { return offset.z; }
            set { offset.z = value; }
        }
	}

	public BattleSquadronFormation()
	{
	}

	/// <summary>
	/// Each axis is minimized on its own, so the result may mix components from different offsets.
	/// Example: (1,0,-2) and (-1,3,0) give (-1,0,-2). An empty array returns float.MaxValue on
	/// every axis.
	/// </summary>
	public Vector3 GetMinOffset()
    {
        float x = float.MaxValue;
        float y = float.MaxValue;
        float z = float.MaxValue;

        for (int i = 0; i < Offsets.Length; i++)
        {
            if (Offsets[i].Offset.x < x)
            {
                x = Offsets[i].Offset.x;
            }

            if (Offsets[i].Offset.y < y)
            {
                y = Offsets[i].Offset.y;
            }

            if (Offsets[i].Offset.z < z)
            {
                z = Offsets[i].Offset.z;
            }
        }
        
        return new Vector3(x, y, z);
    }

    /// <summary>
    /// Mirror of GetMinOffset; an empty array returns float.MinValue on every axis.
    /// </summary>
    public Vector3 GetMaxOffset()
    {
        float x = float.MinValue;
        float y = float.MinValue;
        float z = float.MinValue;

        for (int i = 0; i < Offsets.Length; i++)
        {
            if (Offsets[i].Offset.x > x)
            {
                x = Offsets[i].Offset.x;
            }

            if (Offsets[i].Offset.y > y)
            {
                y = Offsets[i].Offset.y;
            }

            if (Offsets[i].Offset.z > z)
            {
                z = Offsets[i].Offset.z;
            }
        }
        
        return new Vector3(x, y, z);
    }
}
