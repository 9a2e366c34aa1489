using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml;
using UnityEngine;

/// <summary>
/// What an AI empire feels toward another: a score in [-200, 200], the sum of its modifiers'
/// values, whose range names the attitude (from the attitude datatable). The modifiers move by
/// their trends at each turn's end, and a human empire is told by mail when the attitude held
/// toward it changes.
/// </summary>
public class Attitude
{
	#region Fields

	public const float ScoreMin = -200f;
	public const float ScoreMax = 200f;
	public const float ScoreSpan = ScoreMax - ScoreMin;

	public static readonly StaticString AttitudeTrendStable = "AttitudeTrendStable";
	public static readonly StaticString AttitudeTrendIncreasing = "AttitudeTrendIncreasing";
	public static readonly StaticString AttitudeTrendDecreasing = "AttitudeTrendDecreasing";

	/// <summary>
	/// A real trend smaller than this, either way, counts as stable.
	/// </summary>
	private const float StableTrend = 1f;

	private readonly List<AttitudeModifier> modifiers = new List<AttitudeModifier>();
	private float realTrend;
	private StaticString lastAttitudeName;

	#endregion

	#region Constructors

	public Attitude(Empire empire, Empire otherEmpire)
	{
		this.Empire = empire;
		this.OtherEmpire = otherEmpire;
		this.Modifiers = new ReadOnlyCollection<AttitudeModifier>(this.modifiers);
	}

	#endregion

	#region Properties

	public Empire Empire { get; private set; }

	public Empire OtherEmpire { get; private set; }

	public ReadOnlyCollection<AttitudeModifier> Modifiers { get; private set; }

	/// <summary>
	/// The summed value of the modifiers of each type.
	/// </summary>
	public Dictionary<StaticString, float> ScoreByType
	{
		get
		{
			Dictionary<StaticString, float> scores = new Dictionary<StaticString, float>();
			for (int index = 0; index < this.modifiers.Count; index++)
			{
				float score;
				scores.TryGetValue(this.modifiers[index].Type, out score);
				scores[this.modifiers[index].Type] = score + this.modifiers[index].Value;
			}

			return scores;
		}
	}

	#endregion

	#region Methods

	/// <summary>
	/// Reads a mail body written for the classic game: the previous and new attitudes, the main
	/// reason for a decrease and the main reason for an increase.
	/// </summary>
	public static void AttitudeChangeMessageDeserializer(string body, out StaticString fromStatus, out StaticString toStatus, out StaticString diploEventType, out StaticString diploEffect)
	{
		string[] parameters = Attitude.SplitBody(body, 4);
		fromStatus = parameters[0];
		toStatus = parameters[1];
		diploEventType = parameters[2];
		diploEffect = parameters[3];
	}

	/// <summary>
	/// Reads a mail body written with the expansion: the new attitude, the direction of the change,
	/// the '-' separated reasons for it and the new score.
	/// </summary>
	public static void AmasAttitudeChangeMessageDeserializer(string body, out string destinationStatus, out StaticString diploEventType, out StaticString diploAgreementToChangeAttitude, out string param)
	{
		string[] parameters = Attitude.SplitBody(body, 4);
		destinationStatus = parameters[0];
		diploEventType = parameters[1];
		diploAgreementToChangeAttitude = parameters[2];
		param = parameters[3];
	}

	public float GetEmpireAttitudeScore()
	{
		float score = 0f;
		for (int index = 0; index < this.modifiers.Count; index++)
		{
			score += this.modifiers[index].Value;
		}

		return Mathf.Clamp(score, Attitude.ScoreMin, Attitude.ScoreMax);
	}

	/// <summary>
	/// The sum of the modifiers' trends: how the score will move at the turn's end.
	/// </summary>
	public float GetEmpireAttitudeTrend()
	{
		float trend = 0f;
		for (int index = 0; index < this.modifiers.Count; index++)
		{
			trend += this.modifiers[index].FinalTrend;
		}

		return trend;
	}

	/// <summary>
	/// How the score really moved at the last turn's end, its bounds included.
	/// </summary>
	public float GetEmpireAttitudeRealTrend()
	{
		return this.realTrend;
	}

	public StaticString GetEmpireAttitudeRealTrendState()
	{
		if (this.realTrend >= Attitude.StableTrend)
		{
			return Attitude.AttitudeTrendIncreasing;
		}

		if (this.realTrend <= -Attitude.StableTrend)
		{
			return Attitude.AttitudeTrendDecreasing;
		}

		return Attitude.AttitudeTrendStable;
	}

	public float GetScoreModifiersByType(StaticString type)
	{
		float score = 0f;
		for (int index = 0; index < this.modifiers.Count; index++)
		{
			if (this.modifiers[index].Type == type)
			{
				score += this.modifiers[index].Value;
			}
		}

		return score;
	}

	/// <summary>
	/// The attitude whose range holds the score, or null when the datatable has none.
	/// </summary>
	public AttitudeDatatableElement GetAttitude()
	{
		IDatatable<AttitudeDatatableElement> datatable = _Datatables.GetDatatable<IDatatable<AttitudeDatatableElement>>();
		if (datatable == null)
		{
			return null;
		}

		float score = this.GetEmpireAttitudeScore();
		AttitudeDatatableElement[] attitudes = datatable.GetValues();
		for (int index = 0; index < attitudes.Length; index++)
		{
			if (score >= attitudes[index].LimitMin && (score < attitudes[index].LimitMax || (score == Attitude.ScoreMax && attitudes[index].LimitMax >= Attitude.ScoreMax)))
			{
				return attitudes[index];
			}
		}

		return null;
	}

	public bool IsModifierActive(StaticString type, int index)
	{
		return this.GetModifier(type, index) != null;
	}

	public AttitudeModifier GetModifier(StaticString type, int index)
	{
		for (int modifierIndex = 0; modifierIndex < this.modifiers.Count; modifierIndex++)
		{
			if (this.modifiers[modifierIndex].Type == type && this.modifiers[modifierIndex].Index == index)
			{
				return this.modifiers[modifierIndex];
			}
		}

		return null;
	}

	/// <summary>
	/// Adds a modifier of the datatable element of that type: a stepped one for a custom element.
	/// </summary>
	public AttitudeModifier PushModifier(StaticString type, int index, float startValue)
	{
		IDatatable<AttitudeModifierDatatableElement> datatable = _Datatables.GetDatatable<IDatatable<AttitudeModifierDatatableElement>>();
		Diagnostics.Assert(datatable != null);
		AttitudeModifierDatatableElement element = datatable.GetValue(type);
		if (element == null)
		{
			Diagnostics.LogError("[Attitude] PushModifier : Can't find " + type + " in attitude modifier database");
			return null;
		}

		AttitudeModifier modifier;
		CustomAttitudeModifierDatatableElement custom = element as CustomAttitudeModifierDatatableElement;
		if (custom != null)
		{
			modifier = new CustomAttitudeModifier(this.Empire, custom, index);
		}
		else
		{
			modifier = new AttitudeModifier(this.Empire, element, index, startValue);
		}

		this.modifiers.Add(modifier);
		return modifier;
	}

	public void RemoveModifier(AttitudeModifier modifier)
	{
		if (!this.modifiers.Remove(modifier))
		{
			Diagnostics.LogWarning("[Attitude] RemoveModifier : the modifier " + modifier.Type + " is not held toward empire #" + this.OtherEmpire.Index);
		}
	}

	public void RemoveModifier(StaticString type, int index)
	{
		AttitudeModifier modifier = this.GetModifier(type, index);
		if (modifier != null)
		{
			this.modifiers.Remove(modifier);
		}
	}

	public void RemoveModifieByType(StaticString type)
	{
		this.modifiers.RemoveAll((AttitudeModifier modifier) => modifier.Type == type);
	}

	public bool TryRemoveModifier(AttitudeModifier modifier)
	{
		return this.modifiers.Remove(modifier);
	}

	public void Clear()
	{
		this.modifiers.Clear();
	}

	/// <summary>
	/// Moves every modifier by its trend, drops those that are over, and keeps how much the score
	/// really moved.
	/// </summary>
	public void EndTurnUpdate()
	{
		float previousScore = this.GetEmpireAttitudeScore();
		for (int index = 0; index < this.modifiers.Count; index++)
		{
			this.modifiers[index].ComputeFinalTrend();
		}

		float totalTrend = this.GetEmpireAttitudeTrend();
		for (int index = this.modifiers.Count - 1; index >= 0; index--)
		{
			this.modifiers[index].EndTurn(totalTrend);
			if (this.modifiers[index].IsTerminate())
			{
				this.modifiers.RemoveAt(index);
			}
		}

		this.realTrend = this.GetEmpireAttitudeScore() - previousScore;
	}

	/// <summary>
	/// Mails a human empire when the attitude held toward it has changed since the last call. The
	/// first call only notes the attitude.
	/// </summary>
	public void SendAttitudeWarningMail()
	{
		if (this.OtherEmpire == this.Empire)
		{
			return;
		}

		AttitudeDatatableElement attitude = this.GetAttitude();
		if (attitude == null)
		{
			return;
		}

		StaticString previousName = this.lastAttitudeName;
		this.lastAttitudeName = attitude.Name;
		if (string.IsNullOrEmpty(previousName) || previousName == attitude.Name)
		{
			return;
		}

		if (this.OtherEmpire.EmpirePlayerType != Empire.PlayerType.Human || this.Empire.Player == null || this.Empire.Player.PlayerController == null)
		{
			return;
		}

		StaticString decreaseCause = StaticString.Empty;
		StaticString increaseCause = StaticString.Empty;
		float lowest = 0f;
		float highest = 0f;
		foreach (KeyValuePair<StaticString, float> score in this.ScoreByType)
		{
			if (score.Value < lowest)
			{
				lowest = score.Value;
				decreaseCause = score.Key;
			}
			else if (score.Value > highest)
			{
				highest = score.Value;
				increaseCause = score.Key;
			}
		}

		string body;
		if (DLC.ExpansionPack.Activated)
		{
			IDatatable<AttitudeDatatableElement> datatable = _Datatables.GetDatatable<IDatatable<AttitudeDatatableElement>>();
			AttitudeDatatableElement previous = datatable.GetValue(previousName);
			bool decreased = previous != null && previous.LimitMax > attitude.LimitMax;
			body = string.Join(",", new string[]
			{
				attitude.Name,
				decreased ? "Decrease" : "Increase",
				decreased ? decreaseCause : increaseCause,
				Mathf.RoundToInt(this.GetEmpireAttitudeScore()).ToString()
			});
		}
		else
		{
			body = string.Join(",", new string[] { previousName, attitude.Name, decreaseCause, increaseCause });
		}

		this.Empire.Player.PlayerController.Mailbox.Send(new Mail(this.Empire.Index, this.OtherEmpire.Index, MessageDatatableElement.MessageTypeEventAttitudeChange, body));
	}

	/// <summary>
	/// Reads the Attitude element written by WriteOuterXml and the reader moves past it.
	/// </summary>
	public void ReadXml(XmlReader reader)
	{
		this.modifiers.Clear();
		this.realTrend = float.Parse(reader.GetAttribute("RealTrend"), CultureInfo.InvariantCulture);
		this.lastAttitudeName = reader.GetAttribute("LastAttitude");
		if (reader.IsEmptyElement)
		{
			reader.Skip();
			return;
		}

		reader.ReadStartElement("Attitude");
		reader.MoveToContent();
		while (reader.NodeType == XmlNodeType.Element)
		{
			AttitudeModifier modifier = null;
			switch (reader.Name)
			{
			case "AttitudeModifier":
				modifier = new AttitudeModifier(this.Empire);
				break;
			case "CustomAttitudeModifier":
				modifier = new CustomAttitudeModifier(this.Empire);
				break;
			}

			if (modifier != null)
			{
				modifier.ReadXml(reader);
				this.modifiers.Add(modifier);
			}

			reader.Skip();
			reader.MoveToContent();
		}

		reader.ReadEndElement();
	}

	public void WriteOuterXml(XmlWriter writer)
	{
		writer.WriteStartElement("Attitude");
		writer.WriteAttributeString("OtherEmpireIndex", this.OtherEmpire.Index.ToString());
		writer.WriteAttributeString("RealTrend", this.realTrend.ToString(CultureInfo.InvariantCulture));
		writer.WriteAttributeString("LastAttitude", (string)this.lastAttitudeName ?? string.Empty);
		for (int index = 0; index < this.modifiers.Count; index++)
		{
			this.modifiers[index].WriteOuterXml(writer);
		}

		writer.WriteEndElement();
	}

	private static string[] SplitBody(string body, int count)
	{
		string[] parameters = new string[count];
		string[] values = (body ?? string.Empty).Split(',');
		for (int index = 0; index < count; index++)
		{
			parameters[index] = (index < values.Length) ? values[index] : string.Empty;
		}

		return parameters;
	}

	#endregion
}
