/*
 * Connects to a RabbitMQ broker using the remote plugin configuration and binds a private queue to
 * a topic exchange under routing keys for the sale point and the terminal group. Incoming coupon
 * and marketing campaign messages are republished as observables. Start runs the connect attempts
 * on the task pool. Each configuration change unhooks the old consumer, disposes the channel and
 * connection, and calls Start again. ConsumerOnReceived picks a subject by the message Type
 * property, acks on success and nacks without requeue on any exception.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Plugin.App.Helpers;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Models.Client;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Services;
using Polly;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Serilog;
using Serilog.Events;

namespace Plugin.App.Services
{
    public class MessageBusHandler : IMessageBusHandler, IDisposable
    {
        /// <summary>
        /// Holds the configuration subscription and _connecting, so disposing it ends both the
        /// subscription and any pending connect attempts.
        /// </summary>
        private readonly CompositeDisposable _disposable = new CompositeDisposable();
        /// <summary>
        /// The connect attempts of the latest Start; a new Start or Dispose ends them.
        /// </summary>
        private readonly SerialDisposable _connecting = new SerialDisposable();

        /// <summary>
        /// Declared durable on each connect; the queue is bound to it with the two routing keys
        /// below.
        /// </summary>
        private readonly string _exchangeName = "marketing.events";
        private readonly string _exchangeType = "topic";
        /// <summary>
        /// Filled with the id by string.Format: a SalePointId g becomes "route.id." followed by
        /// g.ToString().
        /// </summary>
        private readonly string _salePointRoutingKey = "route.id.{0}";
        private readonly string _terminalGroupRoutingKey = "route.id.{0}";
        /// <summary>
        /// Plain subjects keep no history, so a message that arrives before anyone subscribes is
        /// lost to later subscribers.
        /// </summary>
        private readonly ISubject<MessageEvent<Coupon>> _couponSubject = new Subject<MessageEvent<Coupon>>();
        private readonly ISubject<MessageEvent<MarketingCampaign>> _marketingCampaignSubject = new Subject<MessageEvent<MarketingCampaign>>();

        /// <summary>
        /// Replaced on each configuration change; ConnectToMq and every log call read the current
        /// value.
        /// </summary>
        private PluginConfiguration _pluginConfiguration;
        private readonly ILogger _logger;

        /// <summary>
        /// Set by ConnectToMq; ChangeConfigurationPlugin and Dispose release the one held at that
        /// moment.
        /// </summary>
        private IConnection _rabbitMqConnection;
        private IModel _channel;
        private IConnectionFactory _connectionFactory;
        private EventingBasicConsumer _consumer;

        /// <summary>
        /// AsObservable hides the subject, so callers can subscribe but cannot push messages.
        /// </summary>
        public IObservable<MessageEvent<Coupon>> CouponHandle => _couponSubject.AsObservable();
        public IObservable<MessageEvent<MarketingCampaign>> MarketingCampaignHandle => _marketingCampaignSubject.AsObservable();

        public MessageBusHandler(ILogger logger, RemoteConfigurationService<PluginConfiguration> pluginConfiguration)
        {
            // Read once here; later values arrive through Changed and ChangeConfigurationPlugin.
            _pluginConfiguration = pluginConfiguration.Get();
            _logger = logger;

            // Stored in _disposable so Dispose stops further reconnects on configuration changes.
            pluginConfiguration.Changed.Subscribe(ChangeConfigurationPlugin).DisposeWith(_disposable);
            _connecting.DisposeWith(_disposable);
        }

        public void Start()
        {
            // Runs the connection on the task pool so Start returns before the broker is reached.
            // A failed connect is logged and tried again every 10 seconds until it succeeds.
            var cancellation = new CancellationDisposable();
            // The token of this source is passed to ExecuteAsync, so disposing it stops both the
            // waits and the retries.
            _connecting.Disposable = cancellation;
            Observable.StartAsync(async () =>
            {
                // Any exception from ConnectToMq is retried after a wait, with the attempt count
                // logged. A connection that is created but not open returns without an exception,
                // so it is not retried.
                await Policy
                    .Handle<Exception>()
                    .WaitAndRetryForeverAsync(_ => 10.Seconds(),
                        (ex, count, t) => _logger.Write(LogEventLevel.Error, _pluginConfiguration.IsDebug, ex,
                            "[{r}][{service}.{method}] connect failed: {message}", count, nameof(MessageBusHandler),
                            nameof(ConnectToMq), ex.Message))
                    .ExecuteAsync(_ =>
                    {
                        // ConnectToMq is synchronous; the completed task lets it run under the
                        // async policy.
                        ConnectToMq();
                        return Task.CompletedTask;
                    }, cancellation.Token);
            }, ReactiveUI.RxApp.TaskpoolScheduler);
        }

        public void Stop()
        {
        }

        /// <summary>
        /// Called on each Changed notification of the remote configuration.
        /// </summary>
        private void ChangeConfigurationPlugin(PluginConfiguration config)
        {
            _pluginConfiguration = config;

            try
            {
                // Unhooking before disposal stops the old consumer from feeding the subjects while
                // the channel closes.
                if (_consumer != null)
                {
                    _consumer.Registered -= ConsumerOnRegistered;
                    _consumer.Received -= ConsumerOnReceived;
                }

                if (_rabbitMqConnection != null) _rabbitMqConnection.CallbackException -= CallbackException;

                // Dispose closes what is open and, unlike Close, does not throw on what is closed
                // already; it also ends the recovery of a connection that lost the broker.
                _channel?.Dispose();
                _rabbitMqConnection?.Dispose();


                // Connects with the new settings, trying again until the broker answers.
                Start();
            }
            catch (Exception e)
            {
                // Logs with the IsDebug value of the new configuration, because it was assigned
                // first.
                _logger.Write(LogEventLevel.Error, _pluginConfiguration.IsDebug, e, "[{service}.{method}] error: {message}", nameof(MessageBusHandler), nameof(ChangeConfigurationPlugin), e.Message);
            }
        }

        private void ConnectToMq()
        {
            // A new factory is built on every attempt, so the latest settings are used.
            // ClientProperties tag the connection with the three ids. With
            // AutomaticRecoveryEnabled, the client reconnects by itself every 10 seconds after a
            // lost network. That is separate from the retry in Start, which covers only the first
            // connect.
            _connectionFactory = new ConnectionFactory
            {
                HostName = _pluginConfiguration.MessageBusAddress,
                UserName = _pluginConfiguration.MessageBusLogin,
                Password = _pluginConfiguration.MessageBusPassword,
                Port = _pluginConfiguration.MessageBusPort,
                VirtualHost = "/",
                ClientProperties =
                {
                    { "SalePointId", _pluginConfiguration.SalePointId.ToString() },
                    { "TerminalGroupId", _pluginConfiguration.TerminalGroupId.ToString() },
                    { "TerminalId", _pluginConfiguration.TerminalId.ToString() }
                },
                NetworkRecoveryInterval = 10.Seconds(),
                AutomaticRecoveryEnabled = true,
                ClientProvidedName = $"plugin-{_pluginConfiguration.TerminalId}"
            };

            // Throws when the broker can't be reached; the policy in Start catches it and tries
            // again.
            _rabbitMqConnection = _connectionFactory.CreateConnection();
            _rabbitMqConnection.CallbackException += CallbackException;

            // When the connection is not open, no channel, queue or consumer is created.
            if (_rabbitMqConnection.IsOpen)
            {
                _logger.Write(LogEventLevel.Information, _pluginConfiguration.IsDebug, "[{method}] RabbitMQ {server} connection opened", nameof(ConnectToMq), _pluginConfiguration.MessageBusAddress);

                _channel = _rabbitMqConnection.CreateModel();

                _channel.ExchangeDeclare(_exchangeName, _exchangeType, true);

                // An empty name lets the broker name the queue. It is non-durable, exclusive and
                // auto-deleted, so it ends with this connection, and messages published while
                // disconnected are not kept.
                var queueDeclare = _channel.QueueDeclare("", false, true, true);

                _channel.QueueBind(queueDeclare.QueueName, _exchangeName, string.Format(_salePointRoutingKey, _pluginConfiguration.SalePointId.ToString()));
                // Both keys use the same template, so each binding differs only by the id it is
                // filled with.
                _channel.QueueBind(queueDeclare.QueueName, _exchangeName, string.Format(_terminalGroupRoutingKey, _pluginConfiguration.TerminalGroupId.ToString()));

                _consumer = new EventingBasicConsumer(_channel);
                _consumer.Registered += ConsumerOnRegistered;
                _consumer.Received += ConsumerOnReceived;
                // Automatic ack is off, so each message waits for the BasicAck or BasicNack in
                // ConsumerOnReceived.
                _channel.BasicConsume(queueDeclare.QueueName, false, _consumer);
            }
        }

        /// <summary>
        /// Serializes Detail to JSON so the whole callback context lands in one log entry.
        /// </summary>
        private void CallbackException(object sender, CallbackExceptionEventArgs @event)
        {
            _logger.Write(LogEventLevel.Error, _pluginConfiguration.IsDebug, @event.Exception, "[{class}.{method}] Connection failed: {details}",
                nameof(MessageBusHandler), nameof(ConnectToMq), JsonConvert.SerializeObject(@event.Detail));
        }

        private void ConsumerOnRegistered(object sender, ConsumerEventArgs e)
        {
            _logger.Write(LogEventLevel.Information, _pluginConfiguration.IsDebug, "[{method}] {@e}", nameof(ConsumerOnRegistered), e.ConsumerTags);
        }


        private void ConsumerOnReceived(object sender, BasicDeliverEventArgs @event)
        {
            try
            {
                _logger.Write(LogEventLevel.Information, _pluginConfiguration.IsDebug, "[{class}.{method}] [{type}] {exchange}:{routingKey}",
                    nameof(MessageBusHandler), nameof(ConsumerOnReceived), @event.BasicProperties.Type, @event.Exchange, @event.RoutingKey);
                
                // Decoded as UTF-8; the same string goes to the subject and to the verbose log.
                var msg = Encoding.UTF8.GetString(@event.Body.ToArray());

                // Other Type values reach no subject but are still logged and acked.
                switch (@event.BasicProperties.Type)
                {
                    case "SyncExternalCommandMarketingCampaignResponse":
                        // OnNext runs subscribers synchronously on this thread, so their
                        // exceptions land in the catch below and the message is nacked.
                        _marketingCampaignSubject.OnNext(MessageEvent<MarketingCampaign>.Create(msg));
                        break;

                    case "SyncExternalCommandCouponV2":
                        _couponSubject.OnNext(MessageEvent<Coupon>.Create(msg));
                        break;
                }

                _logger.Write(LogEventLevel.Verbose, _pluginConfiguration.IsDebug, "[{class}.{method}] {msg}", nameof(MessageBusHandler), nameof(ConsumerOnReceived), msg);

                // The delivery tag belongs to the channel of the consumer that got the message.
                ((IBasicConsumer)sender).Model.BasicAck(@event.DeliveryTag, false);
            }
            catch (Exception ex)
            {
                // The nack has requeue set to false, so a message that fails once is not delivered
                // to this queue again.
                _logger.Write(LogEventLevel.Error, _pluginConfiguration.IsDebug, ex, "[{class}.{method}] {@ex}", nameof(MessageBusHandler), nameof(ConsumerOnReceived), ex);
                ((IBasicConsumer)sender).Model.BasicNack(@event.DeliveryTag, false, false);
            }
        }

        public void Dispose()
        {
            // The handlers come off first, then the channel and connection close. Last,
            // _disposable ends the configuration subscription and cancels connect attempts.
            if (_consumer != null)
            {
                _consumer.Registered -= ConsumerOnRegistered;
                _consumer.Received -= ConsumerOnReceived;
            }

            // Dispose does not throw when the broker closed the channel or connection already.
            _channel?.Dispose();
            _rabbitMqConnection?.Dispose();

            _disposable?.Dispose();
        }
    }
}
