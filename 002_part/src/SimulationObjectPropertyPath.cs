/*
 * Parses a "/"-separated path and finds the SimulationObjects it reaches, starting from a given
 * object. "." steps to the parent. ".." climbs until an ancestor matches the next token, "..."
 * jumps to the topmost ancestor, and an empty token matches any number of levels. Every other
 * token is a tag set that must all be present on the object. CountUp and BubbleUp handle upward
 * steps, while CountDown and BubbleDown descend through Objects; each pair calls the other when
 * the token kind changes. The Count pair tallies matches and the Bubble pair returns the first
 * match in depth-first order.
 */
using System;
using System.Collections;
using System.Collections.Generic;

public class SimulationObjectPropertyPath
{
    public static string Parent
    {
        get { return "."; }
    }
    public static string ParentRecursive
    {
        get { return ".."; }
    }

    public static string Root
    {
        get { return "..."; }
    }

    public int Length
    {
        get {  return tokens.Length; }
    }

    public string this[int index] { get { return tokens[index];} }


    private string[] tokens;

    public SimulationObjectPropertyPath(string path)
    {
        ValidateString(path);

        // For example, ".../A/B" gives the tokens "...", "A" and "B". An empty part, as in "A//B",
        // becomes an empty token.
        tokens = path.Split('/');
        bool isRoot = false;
        for (int i = 0; i < tokens.Length; ++i )
        {
            ValidateString(tokens[i]);

            //Validate modifier path
            if (tokens[i].Contains("."))
            {
                if (i <= 1 && ! isRoot)
                {
                    isRoot = true;
                }
                else
                {
                    tokens[i].Replace(".", string.Empty);
                }
            }
        }
    }

    /// <summary>
    /// Does the path contains the tag ?
    /// </summary>
    public bool Contains(string tag)
    {
        // This is a substring test on each token, so the tag "City" is also found in the token
        // "CityHall,Capital".
        int tokensLength = tokens.Length;

        for (int i = 0; i < tokensLength; ++i)
        {
            if (tokens[i].Contains(tag))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Verify if the string is at the specified index
    /// </summary>
    public bool ContainsAt(string tag, int index)
    {
        if (index < 0 || index >= Length)
        {
            return false;
        }
        bool result = false;
        // Scans each occurrence of tag in the token and accepts one followed by ',' or by the end
        // of the token. For the token "Capital,City", "City" matches at the end and "Capital"
        // matches before the comma, but "Cap" fails because 'i' follows it. Only the character
        // after the match is checked.
        for (int i = this[index].IndexOf(tag) ; i > -1; i = this[index].IndexOf(tag, i + tag.Length))
        {
            if (i + tag.Length < this[index].Length)
            {
                if (this[index][i + tag.Length] == ',')
                {
                    result = true;
                    break;
                }
            }
            else
            {
                result = true;
                break;
            }
        }

        return result;
    }

    /// <summary>
    /// Check if this SimulationObjectPropertyPath leads from the start object to at least one SimulationObject
    /// </summary>
    public bool CheckValidity(SimulationObject start)
    {
        // With firstOnly, the child loops stop once one match is counted, so the search ends
        // early.
        return CountUp(start, 0, true) > 0;
    }

    /// <summary>
    /// Returns the number of SimulationObject the SimulationObjectPropertyPath refers to
    /// </summary>
    public int CountValidatedObjects(SimulationObject start)
    {
        return CountUp(start, 0, false);
    }

    /// <summary>
    /// Get first Valid simulation object
    /// </summary>
    public SimulationObject GetFirstValidatedObject(SimulationObject start)
    {
        return BubbleUp(start, 0);
    }

    /// <summary>
    /// Handles an upward token at index, or passes a tag token to CountDown with the current object
    /// itself as the first candidate. It returns 0 past the end or when an upward step finds no
    /// parent.
    /// </summary>
    private int CountUp(SimulationObject current, int index, bool firstOnly)
    {
        if(index < Length)
        {
            if (this[index] == Parent)
            {
                if (current.Parent != null)
                {
                    return CountUp(current.Parent, index + 1, firstOnly);
                }
            }
            else if(this[index] == ParentRecursive)
            {
                // ".." tests the current object against the following token first and only then
                // climbs, so the start object can itself be the match.
                if(CompareTags(current,this[index + 1]))
                {
                    return CountDown(current, index + 1, firstOnly);
                }
                else if (current.Parent != null)
                {
                    return CountUp(current.Parent, index, firstOnly);
                }
            }
            else if (this[index] == Root)
            {
                SimulationObject rootObject = current;
                while (rootObject.Parent != null)
                {
                    rootObject = rootObject.Parent;
                }
                // The root object itself is compared against the token after "...".
                return CountDown(rootObject, index + 1, firstOnly);
            }
            else
            {
                return CountDown(current, index, firstOnly);
            }
            
        }

        return 0;
    }

    /// <summary>
    /// For a tag token, the current object must match it. At the last index it counts 1; otherwise
    /// the search continues into the children at the next index, or upward when the next token is
    /// navigation. Example: "A/B" from an object tagged A with three children, two of them tagged
    /// B, gives 2, or 1 with firstOnly.
    /// </summary>
    private int CountDown(SimulationObject current, int index, bool firstOnly)
    {
        int result = 0;

        if (index < Length)
        {
            if(this[index] == Parent || this[index] == ParentRecursive || this[index] == Root)
            {
                result += CountUp(current, index, firstOnly);
            }
            else if(this[index] == string.Empty)
            {
                // An empty token first searches every child's subtree at the same index, then
                // tests this object against the next token. So "A//B" counts each descendant of A
                // at any depth that has B, while A itself is not tested against B.
                for (int i = 0; i < current.Objects.Count; ++i)
                {
                    result += CountDown(current.Objects[i], index, firstOnly);
                    if(firstOnly && result > 0)
                    {
                        break;
                    }
                }

                if (index == Length - 1)
                {
                    // A trailing empty token counts this object, on top of the matches already
                    // summed from its subtree.
                    ++result;
                }
                else
                {
                    result += CountDown(current, index + 1, firstOnly);
                }
            }
            else if (CompareTags(current, this[index]))
            {
                if (index == Length - 1)
                {
                    ++result;
                }
                else if(this[index + 1] == Parent || this[index + 1] == ParentRecursive || this[index + 1] == Root)
                {
                    result += CountUp(current, index + 1, firstOnly);
                }
                else
                {
                    for (int i = 0; i < current.Objects.Count; ++i)
                    {
                        result += CountDown(current.Objects[i], index + 1, firstOnly);
                        if(firstOnly && result > 0)
                        {
                            break;
                        }
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Mirrors CountUp but returns the first object found, or null when the path cannot be
    /// followed.
    /// </summary>
    private SimulationObject BubbleUp(SimulationObject current, int index)
    {
        if (index < Length)
        {
            if (this[index] == Parent)
            {
                if (current.Parent != null)
                {
                    return BubbleUp(current.Parent, index + 1);
                }
            }
            else if (this[index] == ParentRecursive)
            {
                if (CompareTags(current, this[index+1]))
                {
                    return BubbleDown(current, index + 1);
                }
                else if (current.Parent != null)
                {
                    return BubbleUp(current.Parent, index);
                }
            }
            else if (this[index] == Root)
            {
                SimulationObject rootObject = current;
                while (rootObject.Parent != null)
                {
                    rootObject = rootObject.Parent;
                }
                return BubbleDown(rootObject, index+1);
            }
            else 
            {
                return BubbleDown(current, index);
            }
        }

        return null;
    }

    private SimulationObject BubbleDown(SimulationObject current, int index)
    {
        SimulationObject result = null;

        if (index < Length)
        {
            if(this[index] == Parent || this[index] == ParentRecursive || this[index] == Root)
            {
                return BubbleUp(current, index);
            }
            else if (this[index] == string.Empty)
            {
                // Each object's subtree is tried before the object itself is tried against the
                // next token, so a deeper match under an earlier child is returned first.
                for (int i = 0; i < current.Objects.Count; ++i)
                {
                    result = BubbleDown(current.Objects[i], index);
                    if (result != null)
                    {
                        return result;
                    }
                }

                if (index == Length - 1)
                {
                    return current;
                }
                else
                {
                    return BubbleDown(current, index + 1);
                }
            }
            else if (CompareTags(current, this[index]))
            {
                if (index == Length - 1)
                {
                    return current;
                }

                // Children are tried in Objects order, and the first non-null result wins.
                for (int i = 0; i < current.Objects.Count; ++i )
                {
                    result = BubbleDown(current.Objects[i], index + 1);
                    if (result != null)
                    {
                        return result;
                    }
                }
            }
        }

        return null;
    }

    private void ValidateString(string input)
    {
        input.Replace(" ", string.Empty);
        input.Replace("\n", string.Empty);
        input.Replace("\t", string.Empty);
    }

    /// <summary>
    /// For a token such as "A,B", every comma-separated tag must be in current.Tags, and the first
    /// missing tag returns false. A token without a comma is a single Contains check.
    /// </summary>
    private bool CompareTags(SimulationObject current, string token)
    {
        if (token.IndexOf(',') != -1)
        {
            IEnumerable<string> tags = token.SplitFast(',');
            bool result = false;
            foreach (string tag in tags)
            {
                if (current.Tags.Contains(tag))
                {
                    result = true;
                }
                else
                {
                    return false;
                }
            }

            return result;
        }

        return current.Tags.Contains(token);
    }
}
