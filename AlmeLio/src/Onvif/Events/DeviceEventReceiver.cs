using AgentOnvif;
using AlmeLio.Objects;
using AlmeLio.Onvif.Soap;
using AlmeLio.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace AlmeLio.Onvif
{
    /// <summary>
    /// Receives a device's events through a pull-point subscription: subscribes, pulls the
    /// notifications in a loop, renews the subscription before it ends and unsubscribes when the
    /// loop stops. One receiver serves one session; a new session takes a new receiver.
    /// </summary>
    internal sealed class DeviceEventReceiver : ONVIFBase, IDisposable
    {
        private const string EventsNs = "http://www.onvif.org/ver10/events/wsdl";
        private static readonly XNamespace Tev = EventsNs;
        private static readonly XNamespace Wsnt = "http://docs.oasis-open.org/wsn/b-2";
        private const string SubscriptionManagerNs = "http://docs.oasis-open.org/wsn/bw-2/SubscriptionManager";
        // How long one PullMessages call may wait on the device for events.
        private static readonly TimeSpan PullTimeout = TimeSpan.FromSeconds(10);
        private const int MessageLimit = 100;

        private readonly IConnectionParameters _connectionParameters;
        private readonly TimeSpan _subscriptionTime;
        private readonly Camera _camera;
        private OnvifSoapClient _eventsSoap;
        private OnvifSoapClient _subscriptionSoap;

        public event EventHandler<DeviceEvent> EventReceived;

        /// <summary>True once the subscription was made; stays true after the session ends.</summary>
        public bool EventStreamConnected { get; private set; }

        /// <summary>When the subscription was made.</summary>
        public DateTime? ConnectedUtc { get; private set; }

        /// <param name="subscriptionTime">How long the subscription lasts unless renewed; it is
        /// renewed at half of that.</param>
        public DeviceEventReceiver(IConnectionParameters connectionParameters, TimeSpan subscriptionTime, Camera camera)
        {
            _connectionParameters = connectionParameters;
            _subscriptionTime = subscriptionTime;
            _camera = camera;
            ServiceUri = connectionParameters.ConnectionUri;
        }

        /// <summary>
        /// Subscribes at <paramref name="eventsUri"/> and raises <see cref="EventReceived"/> for
        /// each notification until <paramref name="ct"/> is cancelled or a call fails.
        /// </summary>
        /// <param name="authClock">The device connection's token clock, read now.</param>
        public async Task ReceiveAsync(string eventsUri, DateTime authClock, CancellationToken ct)
        {
            FollowAuthClock(authClock);
            _eventsSoap = new OnvifSoapClient(new Uri(eventsUri), _connectionParameters.Credentials,
                _connectionParameters.ConnectionTimeout, this, _camera);

            var created = await _eventsSoap.CallAsync(EventsNs + "/EventPortType/CreatePullPointSubscriptionRequest",
                OnvifSoapClient.Dto(Tev + "CreatePullPointSubscription",
                    new CreatePullPointSubscriptionRequest { InitialTerminationTime = XmlConvert.ToString(_subscriptionTime) }),
                ct).ConfigureAwait(false);

            var reference = OnvifSoapClient.Read<EndpointReferenceType>(created, "SubscriptionReference");
            string address = RepairUri(reference?.Address);
            if (string.IsNullOrEmpty(address))
                throw new ApplicationException("No subscription address in the CreatePullPointSubscription response");
            AdjustURI(ref address);
            // The device wants its reference parameters back as headers of each call on the subscription.
            List<XElement> headers = reference.ReferenceParameters?.Any?.Select(e => XElement.Parse(e.OuterXml)).ToList();

            _subscriptionSoap = new OnvifSoapClient(new Uri(address), _connectionParameters.Credentials,
                _connectionParameters.ConnectionTimeout, this, _camera);
            EventStreamConnected = true;
            ConnectedUtc = DateTime.UtcNow;
            var renewAt = DateTime.UtcNow + _subscriptionTime / 2;

            try
            {
                while (true)
                {
                    ct.ThrowIfCancellationRequested();
                    var pulled = await _subscriptionSoap.CallAsync(EventsNs + "/PullPointSubscription/PullMessagesRequest",
                        new XElement(Tev + "PullMessages",
                            new XElement(Tev + "Timeout", XmlConvert.ToString(PullTimeout)),
                            new XElement(Tev + "MessageLimit", MessageLimit)),
                        ct, headers).ConfigureAwait(false);

                    foreach (var n in OnvifSoapClient.ReadAll<NotificationMessageHolderType>(pulled, "NotificationMessage"))
                    {
                        string topic = string.Concat(n.Topic?.Any?.Select(a => a.InnerText) ?? Array.Empty<string>()).Trim();
                        EventReceived?.Invoke(this, new DeviceEvent(topic, n.Message));
                    }

                    if (DateTime.UtcNow >= renewAt)
                    {
                        await _subscriptionSoap.CallAsync(SubscriptionManagerNs + "/RenewRequest",
                            new XElement(Wsnt + "Renew", new XElement(Wsnt + "TerminationTime", XmlConvert.ToString(_subscriptionTime))),
                            ct, headers).ConfigureAwait(false);
                        renewAt = DateTime.UtcNow + _subscriptionTime / 2;
                    }
                }
            }
            finally
            {
                await Unsubscribe(headers).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Ends the subscription on the device, with a time limit of its own as the session's token
        /// is usually cancelled by then; a device that does not answer lets it lapse by itself.
        /// </summary>
        private async Task Unsubscribe(List<XElement> headers)
        {
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await _subscriptionSoap.CallAsync(SubscriptionManagerNs + "/UnsubscribeRequest",
                    new XElement(Wsnt + "Unsubscribe"), cts.Token, headers).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.LogDebug("ONVIF unsubscribe failed: " + ex.Message, _camera);
            }
        }

        public void Dispose()
        {
            _subscriptionSoap?.Dispose();
            _eventsSoap?.Dispose();
        }
    }
}
