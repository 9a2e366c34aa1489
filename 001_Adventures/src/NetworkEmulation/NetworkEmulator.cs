/*
 * Delays outgoing messages to simulate network latency, using one lazily created instance.
 * SendMessageWithSim calls the handler at once when Latency is zero or less; otherwise it queues
 * the handler with the current time of day in seconds. Update must be called regularly from
 * outside, and it delivers queued messages in first-in, first-out order once Latency milliseconds
 * have passed. Latency is read when messages are delivered, so changing it also affects messages
 * already in the queue.
 */
using System;
using System.Collections.Generic;

namespace NetworkEmulation
{
    public class NetworkEmulator
    {

        public class NetworkSettings
        {
            public NetworkSettings()
            {
                Latency = 0;
            }
            
            public int Latency { get; set; }

        } //NetworkSettings
        
        public class MessageSettings
        {
            public MessageSettings(SendMessageHandler sendMessage, object[] args)
            {
                SendMessage = sendMessage;
                Args = args;
            }

            public object[] Args { get; set; }

            public SendMessageHandler SendMessage;

        }  //MessageSettings

        //NetworkEmulator is Singleton design pattern
        
        public delegate void SendMessageHandler(object[] args);
        
        private NetworkEmulator()
        {
            Settings = new NetworkSettings();
            pendingData = new Queue<KeyValuePair<double, MessageSettings>>();
        }

        static NetworkEmulator instance = null;
        readonly System.Collections.Generic.Queue<KeyValuePair<double, MessageSettings>> pendingData;

        /// <summary>
        /// The instance is created on first access; the constructor is private, so this property is
        /// the only way to obtain an instance.
        /// </summary>
        public static NetworkEmulator Instance { get { return instance ?? (instance = new NetworkEmulator()); } }

        public int PendingMessages { get { return pendingData.Count; } }
        
        public NetworkSettings Settings { get; private set; }
        

        public void Update()
        {
            if(pendingData.Count == 0)
                return;

            // Latency is in milliseconds and timestamps are in seconds, so 250 ms becomes 0.25,
            // and a message queued at 100.0 s goes out on the first Update at or after 100.25 s.
            double latency = Settings.Latency * 0.001;

            // The loop stops at the first message that is not yet due, which keeps all later
            // messages behind it in order.
            while (0 < pendingData.Count && (pendingData.Peek().Key + latency) <= (DateTime.Now.TimeOfDay.TotalSeconds))
            {
                // Peek and Dequeue both refer to the front entry, so its handler receives its own
                // arguments before the entry leaves the queue.
                pendingData.Peek().Value.SendMessage(pendingData.Dequeue().Value.Args);
            }
        }


        public void SendMessageWithSim(SendMessageHandler sendMessage, params object[] args)
        {
            Diagnostics.Assert(null != sendMessage);
            
            if (0 < Settings.Latency)
            {
                pendingData.Enqueue(
                            new KeyValuePair<double, MessageSettings>(DateTime.Now.TimeOfDay.TotalSeconds,
                                                                       new MessageSettings(sendMessage, args)));
            }
            else
            {
                sendMessage(args);
            }

        }
        
        
        

    } //NetworkEmulator
    
} //namespace NetworkEmulation
