// Stand-in for the maker's galaxy generator plug-in: loaded by GalaxyGenerator.cs as a managed assembly, it reads
// the generation settings, shapes and configuration files and writes, from the seed, the GenerationOutput that
// GalaxyGenerator.ParseGalaxy reads (dimensions, constellations, regions, systems with planets and moons, one
// home system per empire, warp links and wormholes). The same inputs and seed give the same galaxy.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

public static class GalaxyGeneratorPlugin
{
	public static int Generate(string pathToSettingsFile, string pathToShapeFile, string pathToConfigurationFile, string pathToOutputFile, int seed)
	{
		XmlDocument settings = Load(pathToSettingsFile);
		XmlDocument shapes = Load(pathToShapeFile);
		XmlDocument configuration = Load(pathToConfigurationFile);
		Dictionary<string, string> options = new Dictionary<string, string>();
		foreach (XmlNode node in configuration.DocumentElement.ChildNodes)
		{
			if (node is XmlElement)
			{
				options[node.Name] = node.InnerText;
			}
		}

		foreach (XmlElement option in settings.SelectNodes("//BaseOptions/*|//AdvancedOptions/*"))
		{
			XmlElement first = option.FirstChild as XmlElement;
			if (first != null && !options.ContainsKey(first.Name) && option.HasAttribute("Default"))
			{
				options[first.Name] = option.GetAttribute("Default");
			}
		}

		Random random = new Random(seed);
		int empires = Math.Max(1, Int(Option(options, "EmpiresNumber", "4")));
		XmlElement size = Value(settings, "GalaxySize", Option(options, "GalaxySize", string.Empty));
		int systemCount = Math.Max(empires * 2, Int(Attribute(size, "Systems", "16")));
		float radius = Float(Attribute(size, "Radius", "100"));
		int constellationCount = Math.Max(1, Math.Min(systemCount, Int(Attribute(size, "Constellations", "3"))));
		XmlElement shape = (XmlElement)shapes.SelectSingleNode("//Shape[@Name='" + Option(options, "GalaxyShape", string.Empty) + "']") ?? (XmlElement)shapes.SelectSingleNode("//Shape");
		string kind = Attribute(shape, "Kind", "Disc");
		int arms = Math.Max(1, Int(Attribute(shape, "Arms", "2")));

		// Positions: at least a tenth of the radius between two systems, as the shape lays them.
		List<float[]> positions = new List<float[]>();
		for (int attempt = 0; positions.Count < systemCount && attempt < systemCount * 200; attempt++)
		{
			float r = radius * (float)Math.Sqrt(random.NextDouble());
			double angle = random.NextDouble() * Math.PI * 2.0;
			if (kind == "Ring")
			{
				r = radius * (0.7f + 0.3f * (float)random.NextDouble());
			}
			else if (kind == "Spiral")
			{
				r = radius * (0.1f + 0.9f * (float)random.NextDouble());
				angle = (random.Next(arms) * Math.PI * 2.0 / arms) + (r / radius) * Math.PI + (random.NextDouble() - 0.5) * 0.5;
			}

			float[] position = new float[] { r * (float)Math.Cos(angle), 0f, r * (float)Math.Sin(angle) };
			if (positions.All(other => Distance(other, position) >= radius * 0.1f))
			{
				positions.Add(position);
			}
		}

		int n = positions.Count;
		int[] homes = FarthestPoints(positions, Math.Min(empires, n), random);
		int[] constellations = Cluster(positions, FarthestPoints(positions, constellationCount, random));

		// Regions: one around each home system, the nearest home taking each system.
		int[] regions = Cluster(positions, homes);
		List<List<int>> warps = SpanningLinks(positions);
		string[] starTypes = Names(settings, "StarType");
		string[] planetTypes = Names(settings, "PlanetType");
		string[] planetSizes = Names(settings, "PlanetSize");
		string[] strategic = Names(settings, "StrategicResource");
		string[] luxury = Names(settings, "LuxuryResource");
		string[] anomalies = Names(settings, "Anomaly");
		string[] temples = Names(settings, "Temple");

		XmlWriterSettings writerSettings = new XmlWriterSettings { Indent = true };
		using (XmlWriter writer = XmlWriter.Create(pathToOutputFile, writerSettings))
		{
			writer.WriteStartElement("GenerationOutput");
			writer.WriteElementString("Seed", ((uint)seed).ToString(CultureInfo.InvariantCulture));
			writer.WriteStartElement("Dimensions");
			Element(writer, "Size", "X", radius * 2f, "Y", 1f, "Z", radius * 2f);
			Element(writer, "Bounds", "MinX", -radius, "MinY", 0f, "MinZ", -radius, "MaxX", radius, "MaxY", 0f, "MaxZ", radius);
			writer.WriteEndElement();
			writer.WriteStartElement("Constellations");
			for (int i = 0; i < constellationCount; i++)
			{
				Element(writer, "Constellation", "Name", "Constellation" + i);
			}

			writer.WriteEndElement();
			writer.WriteStartElement("Regions");
			for (int i = 0; i < homes.Length; i++)
			{
				Element(writer, "Region", "NumStars", regions.Count(region => region == i), "Color", string.Format("Red={0} Green={1} Blue={2}", i + 1, 0, 0));
			}

			writer.WriteEndElement();
			writer.WriteStartElement("Systems");
			for (int i = 0; i < n; i++)
			{
				writer.WriteStartElement("System");
				Attributes(writer, "Name", "System" + i, "Constellation", constellations[i], "X", positions[i][0], "Y", positions[i][1], "Z", positions[i][2], "Type", Pick(random, starTypes));
				Element(writer, "Region", "Red", regions[i] + 1, "Green", 0, "Blue", 0);
				writer.WriteStartElement("Planets");
				int planets = homes.Contains(i) ? 3 : 1 + random.Next(4);
				for (int p = 0; p < planets; p++)
				{
					writer.WriteStartElement("Planet");
					Attributes(writer, "Name", "System" + i + " " + (p + 1), "Orbit", p, "Type", Pick(random, planetTypes), "Size", Pick(random, planetSizes));
					string[] deposits = random.Next(2) == 0 ? strategic : luxury;
					if (deposits.Length > 0 && random.Next(3) == 0)
					{
						Element(writer, "Resources", deposits == strategic ? "Strategic" : "Luxury", Pick(random, deposits), "Size", 1 + random.Next(3));
					}

					if (anomalies.Length > 0 && random.Next(4) == 0)
					{
						writer.WriteElementString("Anomalies", Pick(random, anomalies));
					}

					writer.WriteStartElement("Moons");
					for (int m = random.Next(3); m > 0; m--)
					{
						Element(writer, "Moon", "Name", "System" + i + " " + (p + 1) + "." + m, "Temple", temples.Length > 0 && random.Next(4) == 0 ? Pick(random, temples) : string.Empty);
					}

					writer.WriteEndElement();
					writer.WriteEndElement();
				}

				writer.WriteEndElement();
				writer.WriteEndElement();
			}

			writer.WriteEndElement();
			writer.WriteStartElement("Empires");
			foreach (int home in homes)
			{
				Element(writer, "Home", "System", home);
			}

			writer.WriteEndElement();
			writer.WriteStartElement("Warps");
			foreach (List<int> link in warps)
			{
				Element(writer, "Warp", "System1", link[0], "System2", link[1]);
			}

			writer.WriteEndElement();
			writer.WriteStartElement("Wormholes");
			int wormholes = Int(Attribute(size, "Wormholes", "1"));
			for (int i = 0; i < wormholes && n > 3; i++)
			{
				int a = random.Next(n);
				int b = Enumerable.Range(0, n).OrderByDescending(j => Distance(positions[a], positions[j])).First();
				Element(writer, "Wormhole", "System1", a, "System2", b);
			}

			writer.WriteEndElement();
			writer.WriteEndElement();
		}

		return 0;
	}

	static XmlDocument Load(string path)
	{
		XmlDocument document = new XmlDocument();
		document.XmlResolver = null;
		document.Load(path);
		return document;
	}

	static string Option(Dictionary<string, string> options, string name, string defaultValue)
	{
		string value;
		return options.TryGetValue(name, out value) ? value : defaultValue;
	}

	static XmlElement Value(XmlDocument settings, string option, string name)
	{
		return (XmlElement)settings.SelectSingleNode("//" + option + "[@Name='" + name + "']") ?? (XmlElement)settings.SelectSingleNode("//" + option);
	}

	static string Attribute(XmlElement element, string name, string defaultValue)
	{
		return element != null && element.HasAttribute(name) ? element.GetAttribute(name) : defaultValue;
	}

	static string[] Names(XmlDocument settings, string kind)
	{
		return settings.SelectNodes("//Generation/" + kind).Cast<XmlElement>().Select(element => element.GetAttribute("Name")).ToArray();
	}

	static string Pick(Random random, string[] names)
	{
		return names.Length == 0 ? string.Empty : names[random.Next(names.Length)];
	}

	static int Int(string text)
	{
		int value;
		return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
	}

	static float Float(string text)
	{
		float value;
		return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0f;
	}

	static float Distance(float[] a, float[] b)
	{
		return (float)Math.Sqrt(((a[0] - b[0]) * (a[0] - b[0])) + ((a[2] - b[2]) * (a[2] - b[2])));
	}

	// The first point at random, then each next one the farthest from those already taken.
	static int[] FarthestPoints(List<float[]> positions, int count, Random random)
	{
		List<int> chosen = new List<int> { random.Next(positions.Count) };
		while (chosen.Count < count)
		{
			chosen.Add(Enumerable.Range(0, positions.Count).Where(i => !chosen.Contains(i)).OrderByDescending(i => chosen.Min(c => Distance(positions[c], positions[i]))).First());
		}

		return chosen.ToArray();
	}

	static int[] Cluster(List<float[]> positions, int[] centers)
	{
		return positions.Select(position => Enumerable.Range(0, centers.Length).OrderBy(c => Distance(positions[centers[c]], position)).First()).ToArray();
	}

	// A minimum spanning tree (every system reachable), plus each system's link to its second nearest neighbour.
	static List<List<int>> SpanningLinks(List<float[]> positions)
	{
		int n = positions.Count;
		List<List<int>> links = new List<List<int>>();
		HashSet<int> inTree = new HashSet<int> { 0 };
		while (inTree.Count < n)
		{
			var best = inTree.SelectMany(a => Enumerable.Range(0, n).Where(b => !inTree.Contains(b)).Select(b => new { a, b })).OrderBy(p => Distance(positions[p.a], positions[p.b])).First();
			links.Add(new List<int> { best.a, best.b });
			inTree.Add(best.b);
		}

		for (int a = 0; a < n; a++)
		{
			int b = Enumerable.Range(0, n).Where(j => j != a).OrderBy(j => Distance(positions[a], positions[j])).Skip(1).FirstOrDefault();
			if (n > 2 && !links.Any(l => (l[0] == a && l[1] == b) || (l[0] == b && l[1] == a)))
			{
				links.Add(new List<int> { a, b });
			}
		}

		return links;
	}

	static void Element(XmlWriter writer, string name, params object[] attributes)
	{
		writer.WriteStartElement(name);
		Attributes(writer, attributes);
		writer.WriteEndElement();
	}

	static void Attributes(XmlWriter writer, params object[] attributes)
	{
		for (int i = 0; i < attributes.Length; i += 2)
		{
			writer.WriteAttributeString((string)attributes[i], Convert.ToString(attributes[i + 1], CultureInfo.InvariantCulture));
		}
	}
}
