using System.Collections.Generic;


/// <summary>
/// A class that contains all the messages sent
/// </summary>
public class Blackboard : Dictionary<StaticString, AIMessage>
{
    /// <summary>
    /// Constructor
    /// </summary>
    public Blackboard() : base() { }

    /// <summary>
    /// Called at the end of each turn
    /// </summary>
    public void TurnUpdate()
    {
        // Keys are collected first and removed after the loop, because a Dictionary cannot be
        // changed while it is being enumerated.
        List<StaticString> toDelete = new List<StaticString>();
        foreach (KeyValuePair<StaticString, AIMessage> item in this)
        {
            // A message is removed once TimeOut goes below zero, so a message with TimeOut 2 lasts
            // through three turn updates (2, 1, 0, then -1).
            item.Value.TimeOut--;
            if (item.Value.TimeOut < 0)
                toDelete.Add(item.Key);            
        }

        for (int i = 0; i < toDelete.Count; i++)
        {
            Remove(toDelete[i]);
        }
    }

    /// <summary>
    /// Adds or replaces a message
    /// </summary>
    /// <param name="message">The message to add</param>
    public void AddMessage(AIMessage message)
    {
        // A message with a key already on the board replaces the old one, along with its remaining
        // TimeOut.
        if (ContainsKey(message.Key))
            this[message.Key] = message;
        else
            this.Add(message.Key, message);
    }

    /// <summary>
    /// Pops a message
    /// </summary>
    /// <param name="key">The message to pop</param>
    /// <returns>The message, null if it did not exist</returns>
    public AIMessage PopMessage(StaticString key)
    {
        // Reading the message also removes it, so only one caller can receive it.
        if (this.ContainsKey(key))
        {
            AIMessage m = this[key];
            this.Remove(key);
            return m;
        }
        return null;
    }
}
