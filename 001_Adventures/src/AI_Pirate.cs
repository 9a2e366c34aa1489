/*
 * Pirate AI, made of a pirate script layer, chosen by expansion pack, followed by a battle layer.
 * It saves and loads only the script's state, inside a "PirateScript" element. Each AI process
 * refreshes this empire's settings for every star system before running the base process.
 */
using System.Collections;
using System.Xml;

public class AI_Pirate : AI
{
	public AI_Pirate(Empire empire) : base(empire)
	{
		if (DLC.ExpansionPack.Activated)
		{
			this.PirateScript = new PirateScript_Xp1(this);
		}
		else
		{
			this.PirateScript = new PirateScript(this);
		}

		layers.Add(this.PirateScript);

		this.AILayer_Battle = new AILayer_Battle(this);
		layers.Add(this.AILayer_Battle);
	}

	public AILayer_Battle AILayer_Battle
	{
		get;
		private set;
	}

	public PirateScript PirateScript
	{
		get;
		private set;
	}

	public override void WriteXml(XmlWriter writer)
	{
		writer.WriteStartElement("PirateScript");
		PirateScript.WriteXml(writer);
		writer.WriteEndElement();
	}

	public override void ReadXml(XmlReader reader)
	{
		// An empty element holds no script state and is skipped whole.
		if (!reader.IsEmptyElement)
		{
			// Read 'PirateAI'
			reader.ReadStartElement();

			while (reader.NodeType == XmlNodeType.Element)
			{
				switch (reader.Name)
				{
					case "PirateScript":
						// The script's ReadXml must consume its element so the loop reaches the
						// next node.
						this.PirateScript.ReadXml(reader);
						break;
				}
			}

			reader.ReadEndElement();
			reader.MoveToContent();
		}
		else
		{
			reader.Skip();
		}
	}

	protected IEnumerator RefreshAISettings()
	{
		StarSystem[] starSystems = this.Empire.Galaxy.StarSystems;
		for (int index = 0; index < starSystems.Length; index++)
		{
			AIStarSystemSettings settings = starSystems[index].GetAISettings(this.Empire);
			settings.Refresh();

			yield return null;
		}
	}

	protected override void FillContext()
	{
	}

	protected override void ProcessOrders()
	{
	}

	// This routine is the entry point of the AI
	protected override IEnumerator BeginAIProcess()
	{
		// Settings are refreshed before the base process runs.
		yield return RefreshAISettings();
		yield return base.BeginAIProcess();
	}
}
