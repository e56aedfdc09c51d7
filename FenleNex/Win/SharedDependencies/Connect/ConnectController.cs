/*
 * Queues outgoing calls to a remote service and sends them from one background worker thread, at
 * most one call per paced cycle. Public methods put a QueueMessage into one of nine SendItem lists
 * and wake the worker. The worker scans the lists in their constructor order, sends the head of
 * the first list that has one, and removes it only after the call succeeds, so failed calls stay
 * queued and are retried. Results feed shared state: the created client, its rate limit and the
 * current Pincode, whose change raises PincodeChangedEvent. CancelTransfers sets a shutdown flag,
 * then blocks until the worker loop has ended.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace FenleNex.Win.SharedDependencies.Connect
{
    public class ConnectController : IConnectController
    {
        /// <summary>
        /// Created by the first CreateClient call and kept afterwards; every send goes through it,
        /// so it must be set before the worker processes any message.
        /// </summary>
        private IConnectResources _connectResources;
        /// <summary>
        /// Backing field for Instance.
        /// </summary>
        private static IConnectController _connectController = null;
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// One queue per call kind. Their order in the constructor is the send priority, because
        /// after every successful send the worker starts its next scan from the first list.
        /// </summary>
        private List<SendItem> _sendLists;

        /// <summary>
        /// Created unstarted in the constructor; PulseSendThread starts it on first use and
        /// afterwards only pulses it.
        /// </summary>
        private Thread _sendThread;
        /// <summary>
        /// Guards both the empty check before Monitor.Wait and every Monitor.Pulse, so a wake-up
        /// cannot slip in between them.
        /// </summary>
        private readonly object _sendThreadSync = new object();
        /// <summary>
        /// Set by the create-client send; its Id is passed to the update-client and destroy-client
        /// calls.
        /// </summary>
        private ClientResponse _client;
        /// <summary>
        /// Pacing input: each cycle lasts at least round(_rateLimit / 60 * 1000) ms, so the default
        /// 60 gives 1000 ms and 30 gives 500 ms. It is replaced by the rate limit returned when the
        /// client is created.
        /// </summary>
        private int _rateLimit = 60;
        /// <summary>
        /// Shutdown flag set by CancelTransfers. While it is set, the worker fires calls without
        /// awaiting them, drops messages instead of retrying them, skips pacing and exits once all
        /// lists are empty.
        /// </summary>
        private bool _dispose;
        /// <summary>
        /// Set by the worker thread after its loop returns; CancelTransfers waits on it.
        /// </summary>
        private ManualResetEvent _resetEvent;

        /// <summary>
        /// Last pincode returned by the service, written on the worker thread just before
        /// PincodeChangedEvent is raised.
        /// </summary>
        public Pincode Pincode { get; set; }

        public event EventHandler PincodeChangedEvent;

        public static IConnectController Instance
        {
            get
            {
                // Created on first access without a lock; because the constructor is public,
                // instances made directly are separate from this one.
                if (_connectController == null)
                {
                    _connectController = new ConnectController();
                }
                return _connectController;
            }
        }

        public ConnectController()
        {
            _sendLists = new List<SendItem>();
            _sendLists.Add(new SendItem(SendItemName.CreateClient));
            _sendLists.Add(new SendItem(SendItemName.UpdateClient));
            _sendLists.Add(new SendItem(SendItemName.DeleteSubscribers));
            _sendLists.Add(new SendItem(SendItemName.DeletePincodes));
            _sendLists.Add(new SendItem(SendItemName.PinCode));
            _sendLists.Add(new SendItem(SendItemName.TransferGroup));
            _sendLists.Add(new SendItem(SendItemName.TransferUpdateEndState));
            _sendLists.Add(new SendItem(SendItemName.TransferUpdate));
            _sendLists.Add(new SendItem(SendItemName.DestroyClient));

            // Unset until SendConnectCalls returns, which then sets it.
            _resetEvent = new ManualResetEvent(false);
            _sendThread = new Thread(() =>
            {
                SendConnectCalls();
                _resetEvent.Set();
            });
            // A background thread, so it does not keep the process alive by itself.
            _sendThread.IsBackground = true;
        }

        /// <summary>
        /// Queues a pincode request only if none is pending, so repeated calls made before the
        /// worker sends one produce a single request. The worker also calls this after deleting
        /// pincodes.
        /// </summary>
        public void GetPincode()
        {
            if (_sendLists.First(item => item.Name == SendItemName.PinCode).Peek() == null)
            {
                _sendLists.First(item => item.Name == SendItemName.PinCode).Enqueue(new QueueMessage(Guid.NewGuid(), null));
                PulseSendThread();
            }
        }

        public void DeletePincodes()
        {
            _sendLists.First(item => item.Name == SendItemName.DeletePincodes).Enqueue(new QueueMessage(Guid.NewGuid(), null));
            PulseSendThread();
        }

        /// <summary>
        /// The resources object is built only on the first call, so later appName and
        /// releaseTypeOrCustomUrl values have no effect. The message is keyed by the client uuid
        /// rather than a new Guid. No pulse is sent here, so it is sent on a worker cycle started
        /// by another call.
        /// </summary>
        public void CreateClient(string appName, string name, Guid uuid, string productKey, string releaseTypeOrCustomUrl)
        {
            if (_connectResources == null)
            {
                _connectResources = new ConnectResources(appName, releaseTypeOrCustomUrl);
            }

            ClientCreate message = new ClientCreate(name, appName, Constants.WINDOWS, uuid, productKey);
            _sendLists.First(item => item.Name == SendItemName.CreateClient).UpdateAdd(new QueueMessage(uuid, message));
        }
        public void UpdateClient(string name, bool enabled = true)
        {
            ClientUpdate message = new ClientUpdate(name, enabled);
            _sendLists.First(item => item.Name == SendItemName.UpdateClient).Enqueue(new QueueMessage(Guid.NewGuid(), message));
            PulseSendThread();
        }

        public void CreateTransfersGroup(TransferGroupCreate transferGroupCreate)
        {
            _sendLists.First(item => item.Name == SendItemName.TransferGroup).Enqueue(new QueueMessage(Guid.NewGuid(), transferGroupCreate));

            foreach (var transfer in transferGroupCreate.Transfers)
            {
                // Logs every transfer of the group once, at the moment it is queued.
                _logger.Info($"uuid: {transfer.Uuid}, description: {transfer.Description}, state: {transfer.State.ToString()}");
            }
            PulseSendThread();
        }

        /// <summary>
        /// Final states go to the end-state list, which the worker scans before the progress list.
        /// Both lists are keyed by the transfer uuid, not by a new Guid.
        /// </summary>
        public void UpdateTransfer(Guid uuid, string description, long totalSize, long uploadSize, long uploadSpeed, long timeRemaining, int transferIndex, TransferStatus state)
        {
            if (state == TransferStatus.SUCCEEDED ||
                state == TransferStatus.FAILED ||
                state == TransferStatus.CANCELED ||
                state == TransferStatus.COMPLETED_WITH_WARNINGS ||
                state == TransferStatus.LIMITED)
            {
                _logger.Info($"uuid: {uuid}, description: {description}, state: {state.ToString()}");

                _sendLists.First(item => item.Name == SendItemName.TransferUpdateEndState).UpdateAdd(
                    new QueueMessage(uuid, new TransferUpdate(uuid, description, totalSize, uploadSize, uploadSpeed, timeRemaining, transferIndex, state)));

                // Drops a pending progress update for the same transfer, so it cannot be sent
                // after the final state.
                if (_sendLists.First(item => item.Name == SendItemName.TransferUpdate).Find(uuid) != null)
                    _sendLists.First(item => item.Name == SendItemName.TransferUpdate).RemoveById(uuid);
            }
            else
            {
                _sendLists.First(item => item.Name == SendItemName.TransferUpdate).UpdateAdd(
                    new QueueMessage(uuid, new TransferUpdate(uuid, description, totalSize, uploadSize, uploadSpeed, timeRemaining, transferIndex, state)));
            }
            PulseSendThread();
        }

        /// <summary>
        /// Queues only when no revoke is pending. After sending it, the worker chains a pincode
        /// deletion and then a new pincode request.
        /// </summary>
        public void RevokeAllSubscribersAccess()
        {
            if (_sendLists.First(item => item.Name == SendItemName.DeleteSubscribers).Peek() == null)
            {
                _sendLists.First(item => item.Name == SendItemName.DeleteSubscribers).Enqueue(new QueueMessage(Guid.NewGuid(), null));
                PulseSendThread();
            }
        }

        /// <summary>
        /// Blocks the caller until the worker loop ends. If the thread was never started, the pulse
        /// starts it, so the wait can still return. The result is always true.
        /// </summary>
        public bool CancelTransfers()
        {
            _dispose = true;
            PulseSendThread();
            _resetEvent.WaitOne();

            return true;
        }

        private void SendConnectCalls()
        {
            Stopwatch timeDelayStopwatch = new Stopwatch();
            while (true)
            {
                try
                {
                    bool objectSent = false;
                    // Times the scan so that the sleep afterwards covers only the rest of the
                    // pacing interval.
                    timeDelayStopwatch.Reset();
                    timeDelayStopwatch.Start();

                    // goes through each send list and determines if a call needs to be made
                    foreach (var sendList in _sendLists)
                    {
                        // Stays Guid.Empty when the list has nothing to send.
                        Guid sendMessageUuid = Guid.Empty;

                        if (sendList.Name == SendItemName.CreateClient)
                        {
                            var objectToSend = GetObjectToSend(sendList, out sendMessageUuid);
                            if (objectToSend is ClientCreate client)
                            {
                                if (_dispose)
                                {
                                    // During shutdown, if this create-client message is the only
                                    // message left in any list, it is dropped without calling the
                                    // service.
                                    if (_sendLists.Sum(sl => sl.Count) == 1)
                                    {
                                        sendList.RemoveById(sendMessageUuid);
                                        break;
                                    }
                                }

                                // While disposing, this returns null without awaiting the call,
                                // which leads to the removal branch below.
                                _client = SendMessageToConnect(() => _connectResources.CreateClient(client));
                                if (_client != null)
                                {
                                    _logger.Debug("Client created with id: " + _client.Id);
                                    _rateLimit = _client.rateLimit;
                                    objectSent = true;
                                }
                                else
                                {
                                    // Outside shutdown, a failed create stays queued and the scan
                                    // stops, so no later list is sent before a client exists; it
                                    // is retried on the next cycle.
                                    if (!_dispose)
                                        break;
                                    sendList.RemoveById(sendMessageUuid); // remove if dispose
                                    break;
                                }
                            }
                        }
                        else if (sendList.Name == SendItemName.UpdateClient)
                        {
                            var objectToSend = GetObjectToSend(sendList, out sendMessageUuid);
                            if (objectToSend is ClientUpdate clientUpdate)
                            {
                                // Uses the Id from the earlier successful create.
                                objectSent = SendMessageToConnect(() => _connectResources.UpdateClient(clientUpdate, _client.Id));
                            }
                        }
                        else if (sendList.Name == SendItemName.DeleteSubscribers)
                        {
                            QueueMessage message = sendList.Peek();
                            if (message != null)
                            {
                                sendMessageUuid = message.Uuid;
                                objectSent = SendMessageToConnect(() => _connectResources.DeleteSubscribers());
                                // Queued after the call whatever its outcome, chaining a pincode
                                // deletion behind the revoke.
                                DeletePincodes();
                            }
                        }
                        else if (sendList.Name == SendItemName.DeletePincodes)
                        {
                            QueueMessage message = sendList.Peek();
                            if (message != null)
                            {
                                sendMessageUuid = message.Uuid;
                                objectSent = SendMessageToConnect(() => _connectResources.DeletePincodes());
                                // Adds a request only if none is pending, so a fresh pincode
                                // follows the deletion.
                                GetPincode();
                            }
                        }
                        else if (sendList.Name == SendItemName.PinCode)
                        {
                            QueueMessage message = sendList.Peek();
                            if (message != null)
                            {
                                sendMessageUuid = message.Uuid;

                                // Retrieve Pincode from Connect
                                var newPin = SendMessageToConnect(() => _connectResources.GeneratePincode());
                                // A null pin means the call gave nothing back or shutdown is under
                                // way; the message stays at the head for the next cycle.
                                if (newPin != null)
                                {
                                    this.Pincode = newPin;
                                    OnPincodeChangedEvent();
                                    objectSent = true;
                                }
                            }
                        }
                        else if (sendList.Name == SendItemName.TransferGroup)
                        {
                            var objectToSend = GetObjectToSend(sendList, out sendMessageUuid);
                            if (objectToSend is TransferGroupCreate transferGroup)
                            {
                                objectSent = SendMessageToConnect(() => _connectResources.CreateTransferGroup(transferGroup));
                            }
                        }
                        else if (sendList.Name == SendItemName.TransferUpdateEndState)
                        {
                            var objectToSend = GetObjectToSend(sendList, out sendMessageUuid);
                            if (objectToSend is TransferUpdate transferEndState)
                            {
                                objectSent = SendMessageToConnect(() => _connectResources.UpdateTransfer(transferEndState));
                            }
                        }
                        else if (sendList.Name == SendItemName.TransferUpdate)
                        {
                            var objectToSend = GetObjectToSend(sendList, out sendMessageUuid);
                            if (objectToSend is TransferUpdate transferUpdate)
                            {
                                objectSent = SendMessageToConnect(() => _connectResources.UpdateTransfer(transferUpdate));
                            }
                        }
                        else if (sendList.Name == SendItemName.DestroyClient)
                        {
                            QueueMessage message = sendList.Peek();
                            if (message != null)
                            {
                                sendMessageUuid = message.Uuid;
                                objectSent = SendMessageToConnect(() => _connectResources.DestroyClient(_client.Id));
                            }
                        }

                        // While disposing, the head message of each list visited is dropped after
                        // its single fire-and-forget call, so the lists empty out and the loop can
                        // end.
                        if (_dispose)
                        {
                            sendList.RemoveById(sendMessageUuid);
                        }

                        // If an object is sent, then we need to break and continue so that we dont go through the same list
                        if (objectSent)
                        {
                            // Removal only follows success, so a failed call leaves the message at
                            // the head for the next cycle.
                            sendList.RemoveById(sendMessageUuid);
                            break;
                        }
                    }

                    timeDelayStopwatch.Stop();
                    // Example: with _rateLimit 60 and a scan that took 200 ms, round(60 / 60 *
                    // 1000) − 200 = 800 ms of sleep. The decimal division keeps a case such as 30
                    // / 60 from truncating to zero.
                    long timeToWait = (long)(Math.Round((decimal)_rateLimit / 60 * 1000) - timeDelayStopwatch.ElapsedMilliseconds);
                    if (timeToWait > 0 && !_dispose)
                    {
                        Thread.Sleep((int)timeToWait);
                    }

                    // The worker sleeps only when every list is empty; a Pulse sent while it is
                    // busy is lost, but it checks the lists again on the next cycle. They are
                    // checked under the lock that the Pulse takes, so a message queued after the
                    // check wakes the wait.
                    lock (_sendThreadSync)
                    {
                        if (SendListsEmpty())
                        {
                            if (_dispose)
                                break;

                            Monitor.Wait(_sendThreadSync);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error("Exception occured in sending connect api calls. Message: " + ex.Message);
                    // The blocking Result call wraps failures in an AggregateException, so the
                    // real cause is usually found among the inner exceptions logged here.
                    Exception inner = ex;
                    while (inner.InnerException != null)
                    {
                        inner = inner.InnerException;
                        _logger.Error("Inner exception occured in sending connect api calls. Message: " + inner.Message);
                    }

                    // While disposing, an exception ends the loop so the waiting shutdown call is
                    // released; otherwise the loop keeps running, after the same wait as any cycle.
                    if (_dispose)
                        break;
                    // Math.Max keeps the argument non-negative, since Thread.Sleep rejects
                    // negative values other than Timeout.Infinite.
                    Thread.Sleep((int)Math.Max(0, Math.Round((decimal)_rateLimit / 60 * 1000) - timeDelayStopwatch.ElapsedMilliseconds));
                }
            }
        }

        /// <summary>
        /// Outside shutdown, blocks on the task's Result and returns the value. While disposing,
        /// the task is started and left running, and default(T) is returned, which is null or
        /// false, so nothing counts as sent.
        /// </summary>
        private T SendMessageToConnect<T>(Func<Task<T>> func)
        {
            if (_dispose)
            {
                func();
                return default(T);
            }
            else
            {
                return func().Result;
            }
        }

        private bool SendListsEmpty()
        {
            // Counts messages across every list; zero means the worker may wait or, during
            // shutdown, exit.
            return _sendLists.Sum(sl => sl.Count) == 0;
        }

        private void PulseSendThread()
        {
            lock (_sendThreadSync)
            {
                // The first pulse starts the thread instead of pulsing, because nothing waits on
                // the monitor yet. The new thread scans all lists at once.
                if ((_sendThread.ThreadState & System.Threading.ThreadState.Unstarted) != 0)
                {
                    _logger.Debug("Thread start");
                    _sendThread.Start();
                }
                else
                {
                    Monitor.Pulse(_sendThreadSync);
                }
            }
        }

        /// <summary>
        /// Reads the head without removing it; an empty list gives null and Guid.Empty.
        /// </summary>
        private object GetObjectToSend(SendItem messageQueue, out Guid sendMessageUuid)
        {
            sendMessageUuid = messageQueue.Peek() != null ? messageQueue.Peek().Uuid : Guid.Empty;
            return messageQueue.Peek()?.ObectToSend;
        }

        private void OnPincodeChangedEvent()
        {
            // Raised on the worker thread, so handlers run there.
            PincodeChangedEvent?.Invoke(this, new EventArgs());
        }
    }
}
