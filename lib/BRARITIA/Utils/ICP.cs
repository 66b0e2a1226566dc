/*
 * Passes messages between applications through named message queues. MsgQAbstraction.Init opens
 * this application's queue and starts a background thread that reads and decodes each message. The
 * thread skips messages addressed to neither this id nor the broadcast id, answers pings and
 * command acknowledgements, releases waiting senders and hands each message to OnMessageReceived.
 * Send opens the destination's queue for every message, writes the encoded bytes and closes it.
 * Each message is a 45-byte header (type, two 20-character ids, counter, length) followed by the
 * payload at one byte per character.
 */
using System;
using Microsoft.Automotive.InterprocessCommunication;
using Fenvilia.Convergence.Logging;
using System.Threading;

namespace BRARITIA.Utils
{
    namespace ICP
    {
        /// <summary>
        /// Struttura del messaggio che via message_q due applicazioni
        /// </summary>
        public struct ICPMessage
        {
            #region Properties
            public MessageType MexType; //Tipo del messaggio
            public string Source; //Sorgente del messaggio
            public string Destination; // Destinatario del messaggio
            /// <summary>
            /// On receipt this holds the sender's counter. On sending, the value in the struct is
            /// ignored and the shared msgCounter is written instead.
            /// </summary>
            public UInt16 MessageCounter; //Contatore del messaggio
            /// <summary>
            /// SerializeMessage recomputes this from Payload, so a value set here is overwritten on
            /// send; on receipt it is capped to the bytes left after the header.
            /// </summary>
            public UInt16 PayloadLength; //Length del messaggio (vero messaggio da inviare)
            public string Payload; //Messaggio vero e proprio
            #endregion

            #region Costruttori
            /// <summary>
            /// costruttore dei messaggi
            /// </summary>
            /// <param name="mextype"> tipo del messaggio</param>
            /// <param name="destination">id destinatario </param>
            /// <param name="payload">messaggio</param>
            public ICPMessage(MessageType mextype, string destination, string payload)
            {
                MexType = mextype;
                Source = null;
                Destination = destination;
                // Source stays null until Send fills in this application's id; a null payload
                // throws here because its Length is read.
                PayloadLength = (ushort)payload.Length;
                Payload = payload;
                MessageCounter = 0;
            }
            #endregion
        }
        /// <summary>
        /// Questa è la classe di gestione dei messaggi via messageQ in windows CE
        /// </summary>
        public class MsgQAbstraction
        {
            #region Constants
            /// <summary>
            /// Twenty F characters; every application accepts a received message with this
            /// destination.
            /// </summary>
            public const string BROADCAST_ID = "FFFFFFFFFFFFFFFFFFFF";
            /// <summary>
            /// Twenty spaces, used both to pad ids to 20 characters and to mark that Init has not
            /// run.
            /// </summary>
            public const string NULL_ID = "                    ";
            /// <summary>
            /// 1 type byte + 20 source + 20 destination + 2 counter + 2 length bytes.
            /// </summary>
            public const int MESSAGE_HEADER_LEN = 45;
            #endregion
            #region Vars
            /// <summary>
            /// Reassigned on every Send, so it refers only to the last destination queue, which
            /// Send disposes after writing.
            /// </summary>
            private static MsgQueue MsgQServer = null; //messaggio di uscita
            /// <summary>
            /// This application's own queue; Init opens it and only the controller thread reads it.
            /// </summary>
            private static MsgQueue MsgQClient = null; //messaggio di entrata

            private static string ThisId = NULL_ID; //id di questa applicazione
            /// <summary>
            /// Shared by sending and receiving. Send increments it, SerializeMessage writes it, and
            /// the receive loop overwrites it with each incoming counter, so the next counter sent
            /// follows the last one received. As a ushort it wraps from 65535 to 0 in an unchecked
            /// context.
            /// </summary>
            private static ushort msgCounter = 0;

            private static AutoResetEvent SemPing = new AutoResetEvent(false); //Semaforo utilizzato per gestire le risposte sui ping
            /// <summary>
            /// SendWithACK resets and waits on this. Any ACK addressed here sets it, whichever
            /// application sent it.
            /// </summary>
            private static AutoResetEvent SemACK = new AutoResetEvent(false); //Semaforo utilizzato per gestire le risposte sugli ACK

            #region Thread associate
            private static Thread MessageQueueControllerThread; //Thread ricezione msq
            /// <summary>
            /// Loop condition for the controller thread; Stop clears it.
            /// </summary>
            private static bool bContinue;
            #endregion
            #endregion
            #region Api
            public static event ReceivingDelegate OnMessageReceived;
            /// <summary>
            /// Id dell'applicazione
            /// </summary>
            public static string AppId
            {
                get { return ThisId; }
            }
            /// <summary>
            /// Init del sistema
            /// </summary>
            /// <param name="AppId"></param>
            /// <returns></returns>
            public static bool Init(string AppId)
            {
                // The queue is opened before the thread that reads it is started; any exception
                // returns false instead of propagating.
                try
                {
                    MsgQClient = new MsgQueue(AppId, true, true, UtilsParameters.MAX_NUBER_OF_MESSAGE, UtilsParameters.MESSAGE_MAX_LEN, true);
                    MessageQueueControllerThread = new Thread(new ThreadStart(MessageQueueController));
                    MessageQueueControllerThread.IsBackground = true;
                    bContinue = true;
                    msgCounter = 0;
                    MessageQueueControllerThread.Start();
                    // Pads with spaces and cuts to 20 characters, so "NAV" becomes "NAV" followed
                    // by 17 spaces, matching the fixed-width destination field of received
                    // messages.
                    AppId = AppId + NULL_ID;
                    ThisId = AppId.Substring(0, 20);

                    LogManager.WriteLine("[MsgQAbstraction::Init]******************************************");
                    LogManager.WriteLine("[MsgQAbstraction::Init]Message Q Abstraction Started for " + ThisId);
                    LogManager.WriteLine("[MsgQAbstraction::Init]******************************************");
                
                    return true;

                }
                catch
                {

                    return false;
                }
            }
            /// <summary>
            /// Clears the loop flag and then aborts the thread. Any exception is logged, for
            /// example the null thread field when Init never ran.
            /// </summary>
            public static void Stop()
            {
            
                try
                {
                    LogManager.WriteLine("[MsgQAbstraction::Stop] Stopping Message Queue abstraction");
                    bContinue = false;
                    MessageQueueControllerThread.Abort();
                }
                catch {
                    LogManager.WriteLine("[MsgQAbstraction::Stop] Error during abort thread");
                }
            }
            /// <summary>
            /// Invio del messaggio
            /// </summary>
            /// <param name="msgToSend">Struttura del messaggio da inviare</param>
            /// <returns> true se è stato inviato, false altrimenti</returns>
            public static bool Send(ICPMessage msgToSend)
            {
                // Fills Source only on this copy; ICPMessage is passed by value, so the caller's
                // struct is unchanged.
                msgToSend.Source = ThisId;
                try
                {
                    // The counter advances even when the write below fails.
                    msgCounter++;
                    // Trim strips the space padding so the queue name matches the id given to the
                    // receiver's Init; a reply to a padded "NAV" opens queue "NAV".
                    MsgQServer = new MsgQueue(msgToSend.Destination.Trim(),true,true,UtilsParameters.MAX_NUBER_OF_MESSAGE,UtilsParameters.MESSAGE_MAX_LEN,false);
                    
                    byte[] tmp = SerializeMessage(msgToSend);
                    
                    MsgQServer.Write(tmp, tmp.Length);

                    // Reached only after a successful write; on any exception the method logs and
                    // returns false.
                    MsgQServer.Dispose();
                    return true;
                    
                }
                catch (Exception e)
                {
                    //Queue pieni o non disponibili o indirizzo sbagliato
                    LogManager.WriteLine("[MsgQAbstraction::Send]Exception: " + e.Message);
                    return false;
                }

            }

            #endregion
            /// <summary>
            /// Thread per il controllo e la ricezione dei messaggi
            /// su message queue
            /// </summary>
            private static void MessageQueueController()
            {

                int PropertiesOfMessageQueue;
                byte[] MessageBuffer = new byte[UtilsParameters.MESSAGE_MAX_LEN];
                ICPMessage msgReceived;

                TimeSpan TimeOut = TimeSpan.FromMilliseconds(UtilsParameters.READ_TIMEOUT);

                while (bContinue)
                {
                    try
                    {
                        //Lettura della message queue. Read bloccante
                        MsgQClient.Read(MessageBuffer, UtilsParameters.MESSAGE_MAX_LEN, TimeOut, out PropertiesOfMessageQueue);

                        LogManager.WriteLine("[MsgQAbstraction::MessageQueueController]------Messaggio generico ricevuto------- Prop " + PropertiesOfMessageQueue);

                        msgReceived = DeserializeMesssage(MessageBuffer);
                        msgCounter = msgReceived.MessageCounter;
                        //La destinazione è corretta
                        if ((msgReceived.Destination == ThisId) || (msgReceived.Destination == BROADCAST_ID))
                        {
                            LogManager.WriteLine("[MsgQAbstraction::MessageQueueController]-----------Corpo---------------");
                            LogManager.WriteLine("[MsgQAbstraction::MessageQueueController]Header---> " + msgReceived.MexType);
                            LogManager.WriteLine("[MsgQAbstraction::MessageQueueController]Source---> " + msgReceived.Source);
                            LogManager.WriteLine("[MsgQAbstraction::MessageQueueController]Destination---> " + msgReceived.Destination);
                            LogManager.WriteLine("[MsgQAbstraction::MessageQueueController]Counter---> " + msgReceived.MessageCounter);
                            LogManager.WriteLine("[MsgQAbstraction::MessageQueueController]Length---> " + msgReceived.PayloadLength);
                            LogManager.WriteLine("[MsgQAbstraction::MessageQueueController]Payload---> " + msgReceived.Payload);
                            LogManager.WriteLine("[MsgQAbstraction::MessageQueueController]-------------------------------");

                            // A ping is answered with a PingACK carrying "1" to the sender's
                            // padded id, which Send trims.
                            if(msgReceived.MexType == MessageType.Ping){
                                
                                ICPMessage mtmp = new ICPMessage(MessageType.PingACK, msgReceived.Source, "1");
                                Send(mtmp);
                            }
                            // PingACK and ACK only release their semaphore; if a handler is
                            // registered, they are still passed to OnMessageReceived below.
                            if (msgReceived.MexType == MessageType.PingACK)
                            {
                                SemPing.Set();
                            }
                            if (msgReceived.MexType == MessageType.ACK)
                            {
                                LogManager.WriteLine("[MsgQAbstraction::MessageQueueController]ACK received ");
                                SemACK.Set();
                                
                            }
                            //Se l'applicazione destinataria è anche presente un delegate di notifica message
                            if (OnMessageReceived != null)
                            {
                                // A CommandACK gets an ACK echoing its payload before the handler
                                // runs. This happens only when a handler is registered, so a
                                // sender waiting in SendWithACK times out if this application has
                                // none.
                                if(msgReceived.MexType == MessageType.CommandACK)
                                {
                                    ICPMessage mtmp = new ICPMessage(MessageType.ACK, msgReceived.Source, msgReceived.Payload);
                                    bool rit = Send(mtmp);
                                    LogManager.WriteLine("[MsgQAbstraction::MessageQueueController]Send ACK!!!!!!!!!!!!! return -> "+ rit);
                                }
                                // Handler exceptions are logged so the receive loop keeps running.
                                try
                                {
                                    
                                    OnMessageReceived(msgReceived);
                                    
                                }
                                catch (Exception e)
                                {
                                    LogManager.WriteLine("[MsgQAbstraction::MessageQueueController] Exception: " + e.Message);
                                }
                            }


                        }

                    }
                    catch (MsgQueueTimeoutException)
                    {
                    
                    }
                    catch(NullReferenceException)
                    {
                        //qualche errore ignoto in relazione ad un 
                        //non riportato nella documentazione MSDN
                    }
                    catch (Exception e)
                    {
                        LogManager.WriteLine("[MsgQAbstraction::MessageQueueController]Exception during MessageQ read: " + e.Message);
                        // Any other read or decode failure re-runs Init with the already padded
                        // ThisId, which padding and cutting return unchanged. Init opens a new
                        // client queue and starts another controller thread while this one
                        // continues.
                        bool i = bContinue;
                        if (i)
                            Init(ThisId);
                    }

                }
            }
            /// <summary>
            /// Funzione che implementa l'invio di messaggi con specificazione 
            /// di campi singoli del messaggio stesso
            /// </summary>
            /// <param name="mexType">tipo del messaggio</param>
            /// <param name="Destination">applicazione destinataria</param>
            /// <param name="Payload">contenuto del messaggio</param>
            /// <returns>se invio ok o no</returns>
            public static bool Send(MessageType mexType, string Destination, string Payload)
            {
                // Builds the message from its parts and delegates to Send(ICPMessage).
                ICPMessage msg = new ICPMessage(mexType, Destination, Payload);
                return Send(msg);
            }
            /// <summary>
            /// Funzione che gestisce la serializzazione del messaggio
            /// in una stecca di bytes
            /// </summary>
            /// <param name="Msg"></param>
            /// <returns></returns>
            private static byte[] SerializeMessage(ICPMessage Msg)
            {
                // Length comes from Payload, so a null Payload throws here and Send returns false.
                Msg.PayloadLength = (UInt16)Msg.Payload.Length;

                // For example, a 2-character payload gives a 47-byte buffer.
                byte[] MessageBuffer = new byte[MESSAGE_HEADER_LEN + Msg.PayloadLength];

                MessageBuffer[0] = (byte)Msg.MexType;

                // Ids are space-padded and cut to exactly 20 characters so they fill their fixed
                // header fields.
                Msg.Source = Msg.Source + NULL_ID;
                Msg.Source = Msg.Source.Substring(0,20);
                Msg.Destination = Msg.Destination + NULL_ID;
                Msg.Destination = Msg.Destination.Substring(0, 20);

                // Each character is stored as its low byte, so only characters up to 255 come back
                // unchanged.
                for (int i = 0; i < 20; i++)
                {
                    MessageBuffer[i + 1] = (byte)Msg.Source[i];
                    MessageBuffer[i + 21] = (byte)Msg.Destination[i];
                }

                // Counter and length are stored high byte first; 300 becomes bytes 1 and 44.
                MessageBuffer[41] = (byte)(msgCounter / 256);
                MessageBuffer[42] = (byte)(msgCounter % 256);
                MessageBuffer[43] = (byte)(Msg.PayloadLength / 256);
                MessageBuffer[44] = (byte)(Msg.PayloadLength % 256);

                for (int i = 0; i < Msg.PayloadLength; i++)
                {
                    MessageBuffer[i + MESSAGE_HEADER_LEN] = (byte)Msg.Payload[i];
                }

                return MessageBuffer;
            }
            /// <summary>
            /// Funzione di gestione della deserializzazione del messaggio
            /// </summary>
            /// <param name="Buffer"></param>
            /// <returns></returns>
            private static ICPMessage DeserializeMesssage(byte[] Buffer)
            {
                // Reverses SerializeMessage. Ids keep their space padding, which is why the
                // receive loop compares them with the padded ThisId and BROADCAST_ID.
                char []SourceVal = new char[20];
                char []DestinationVal = new char[20];
                ICPMessage msg;
                msg = new ICPMessage();

                msg.MexType = (MessageType)Buffer[0];

                
                
                for (int i = 0; i < 20; i++)
                {
                    SourceVal[i] = (char)Buffer[i + 1];
                }
                msg.Source = new string(SourceVal);

                for (int i = 0; i < 20; i++)
                {
                    DestinationVal[i] = (char)Buffer[i + 21];
                }
                msg.Destination = new string(DestinationVal);

                // Bytes 1 and 44 give 1 * 256 + 44 = 300.
                msg.MessageCounter = (UInt16)(Buffer[41] * 256 + Buffer[42]);
                msg.PayloadLength = (UInt16)(Buffer[43]*256 + Buffer[44]);

                // Caps the declared length to what the buffer holds. With the default 128-byte
                // read buffer that is at most 83 payload bytes, so a larger declared length is
                // cut.
                int available = Buffer.Length - MESSAGE_HEADER_LEN;
                if (available < 0)
                    available = 0;
                if (msg.PayloadLength > available)
                    msg.PayloadLength = (UInt16)available;

                char[] PayloadValue = new char[msg.PayloadLength];

                for (int i = 0; i < msg.PayloadLength; i++)
                {
                    PayloadValue[i] = (char)Buffer[i + MESSAGE_HEADER_LEN];
                }
                msg.Payload = new string(PayloadValue);

                return msg;
            }
            /// <summary>
            /// Sends message in ACK mode, waits AutoEvent
            /// </summary>
            /// <param name="Destination">Destination for the message</param>
            /// <param name="Payload">Payload the message</param>
            /// <param name="TimeOut">Max timeout for answer</param>
            /// <returns></returns>
            public static bool SendWithACK(string Destination, string Payload, int TimeOut)
            {
                
                // Returns false when Init has not set the id, when Send fails, or when no ACK
                // arrives within TimeOut milliseconds, and true once one does. Any ACK addressed
                // to this application releases the wait, not only one from Destination.
                ICPMessage msgToSend;
                msgToSend = new ICPMessage();
                    
                // Cleared first so an ACK left over from an earlier exchange cannot satisfy this
                // wait.
                SemACK.Reset();

                

                // ThisId still equal to the padding constant means Init has not run.
                if (ThisId == NULL_ID)
                {
                    LogManager.WriteLine("[MsgQAbstraction::CommandWithACK] -> MsgQAbstraction not inizialized");
                    return false;
                }
                msgToSend.MexType = MessageType.CommandACK;
                msgToSend.Source = ThisId;
                msgToSend.Destination = Destination;
                msgToSend.Payload = Payload;
                
                try
                {
                   
                        LogManager.WriteLine("[MsgQAbstraction::CommandWithACK] -> Send message");
                        
                        if (!Send(msgToSend))
                        {
                            return false;
                        }
                        
                        // TickCount counts milliseconds; the measured delay is only logged.
                        long tickCount = System.Environment.TickCount;
                        //Attesa dell'ACK
                        if (!SemACK.WaitOne(TimeOut, false))
                        {
                            LogManager.WriteLine("[MsgQAbstraction::CommandWithACK] -> Timeout");
                            return false;
                        }
                    
                    tickCount = System.Environment.TickCount - tickCount;
                    LogManager.WriteLine("[MsgQAbstraction::CommandWithACK] Delay ------> " + tickCount + " Ticks");
                    int Delay = (int)tickCount;
                    
                    
                    return true;
                }
                catch
                {
                    LogManager.WriteLine("[MsgQAbstraction::CommandWithACK] -> Generic Exception");
                    return false;
                }

            }
        }
    }
}
