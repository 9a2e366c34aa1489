/*
 * Resolves the sequences that Interpreter leaves in its tokens against one SimulationObject.
 * Evaluate finds each sequence, strips its delimiters with FindRemplacementKey, and looks up the
 * inner key as a count, property, descriptor name or path. A token that is exactly one sequence
 * yields the raw value; in a longer token each sequence is replaced by its text. The registers
 * hold both values preset through Register and whole-token results cached by Evaluate.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

#region InterpreterContext
public class InterpreterContext {
	#region Properties
	private Dictionary<string, object> registers = new Dictionary<string, object>();

	public SimulationObject SimulationObject { get; private set; }

	#endregion
	#region Constructors
	public InterpreterContext(SimulationObject simulationObject)
	{
		SimulationObject = simulationObject;
	}

	#endregion
	#region Methods

	public static bool StartsWithSequence(string token)
	{
		// The markers are matched anywhere in the token, not only at its start.
		return token.Contains("$") || token.Contains("count");
	}

	/// <summary>
	/// This succeeds only when "$" or "count" begins at position. The sequence ends at the first
	/// ")" after its opening, so a nested parenthesis cuts it short.
	/// </summary>
	public static bool StartsWithSequence(string token, int position, out string sequence) {
		sequence = null;
		if(token[position] == '$') {
			sequence = FindSequence("$(", ")", token, ref position);
		}
		else if(token.Length >= position + 5 && position == token.IndexOf("count", position, 5)) {
			sequence = FindSequence("count(", ")", token, ref position);
		}
		return !string.IsNullOrEmpty(sequence);
	}

	public static string FindAnySequence(string token, ref int position)
	{
		if(string.IsNullOrEmpty(token)) {
			return null;
		}
		// While any "$" remains in the token, only "$(" sequences are searched and a "count(" is
		// not found.
		if(token.Contains("$")) {
			return FindSequence("$(", ")", token, ref position);
		}
		if(token.Contains("count")) {
			return FindSequence("count(", ")", token, ref position);
		}
		position = token.Length;
		return null;
	}

	public void Register(string name, object value)
	{
		if(!registers.ContainsKey(name)) {
			registers.Add(name, value);
		}
		else {
			registers[name] = value;
		}
	}

	public object Evaluate(string token, object defaultValue)
	{
		object result = Evaluate(token);
		return result != null ? result : defaultValue;
	}

	/// <summary>
	/// Example: "$(hp)" with hp = 5 returns 5 and caches it; "$(hp)gt3" returns "5gt3". After each
	/// replacement the scan restarts at 0. A null result stays in the text, and the scan moves past
	/// it.
	/// </summary>
	public object Evaluate(string token)
	{
		if(string.IsNullOrEmpty(token)) {
			return token;
		}
		object result = false;
		// caching
		if(registers.TryGetValue(token, out result)) {
			return result;
		}
		int position = 0;
		string sequence = FindAnySequence(token, ref position);
		// for each sequence
		while(sequence != null) {
			string remplacementKey = string.Empty;
			// if not cached
			if(!registers.TryGetValue(sequence, out result)) {
				if(sequence.StartsWith("count")) {
					remplacementKey = FindRemplacementKey("count(", ")", sequence);
					result = (int)0;
					SimulationObjectPropertyPath path = new SimulationObjectPropertyPath(remplacementKey);
					result = path.CountValidatedObjects(SimulationObject);
				}
				else if(sequence.StartsWith("$")) {
					remplacementKey = FindRemplacementKey("$(", ")", sequence);
					result = EvaluateSimulationObjectPath(remplacementKey);
				}
			}
			// a match is returned back raw
			if(token == sequence) {
				if(result == null) {
					result = false;
				}
				registers.Add(sequence, result);
				return result;
			}
			else if(result != null) {
				string replacement = result.ToString();
				token = token.Replace(sequence, replacement);
				position = 0;
			}
			sequence = FindAnySequence(token, ref position);
		}
		return token;
	}

	/// <summary>
	/// This returns the text from sequenceStart through the first sequenceStop and moves position
	/// past the stop. When nothing matches, position is unchanged.
	/// </summary>
	private static string FindSequence(string sequenceStart, string sequenceStop, string token, ref int position)
	{
		int start = sequenceStart.Length;
		int left = token.IndexOf(sequenceStart, position);
		if(-1 != left) {
			int right = token.IndexOf(sequenceStop, left + start);
			if(-1 != right) {
				position = right + sequenceStop.Length;
				return token.Substring(left, position - left);
			}
		}
		return null;
	}

	/// <summary>
	/// Returns the text between the delimiters, e.g. "a:b" from "count(a:b)".
	/// </summary>
	private static string FindRemplacementKey(string sequenceStart, string sequenceStop, string sequence)
	{
		int start = sequenceStart.Length;
		int left = sequence.IndexOf(sequenceStart, 0);
		if(-1 != left) {
			int right = sequence.IndexOf(sequenceStop, left + start);
			if(-1 != right) {
				return sequence.Substring(left + start, right - left - start);
			}
		}
		return null;
	}

	/// <summary>
	/// "path:prop" reads prop from the first validated object along path, or from this object when
	/// path is empty. A key without ':' tries a local property first. It then tries a descriptor
	/// name with the key prefix removed, e.g. "TierGold" for key "Tier" gives "Gold", and finally
	/// path validity. An empty key or a null SimulationObject gives false.
	/// </summary>
	private object EvaluateSimulationObjectPath(string replacementKey)
	{
		if(string.Empty != replacementKey && null != SimulationObject) {
			// if there's a path, follow it
			if(-1 != replacementKey.IndexOf(':', 0)) {
				string[] path = replacementKey.Split(':');
				// browse through the expression
				SimulationObject o = SimulationObject;
				if(!string.IsNullOrEmpty(path[0])) {
					SimulationObjectPropertyPath spath = new SimulationObjectPropertyPath(path[0]);
					o = spath.GetFirstValidatedObject(SimulationObject);
				}
				if(null != o) {
					SimulationObjectProperty property = o.GetProperty(path[1]);
					if(null != property) {
						return property.Value;
					}
				}
			}
			// if there's no path, try to get a local value
			else {
				SimulationObjectProperty property = SimulationObject.GetProperty(replacementKey);
				if(null != property) {
					return property.Value;
				}
				// by some miracle this could be a descriptor type, used in advanced filters
				string name = (string)SimulationObject.GetDescriptorNameFromType(replacementKey);
				if(!string.IsNullOrEmpty(name)) {
					// base names
					if(name.StartsWith(replacementKey)) {
						name = name.Substring(replacementKey.Length);
					}
					return name;
				}
				// nothing else to do, assume it's a path
				SimulationObjectPropertyPath o = new SimulationObjectPropertyPath(replacementKey);
				return o.CheckValidity(SimulationObject);
			}
		}
		return false;
	}

	#endregion
}
#endregion
