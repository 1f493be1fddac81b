/*
 * Wraps one RabbitMQ connection and channel for a hosted application, publishing strings and
 * reading them back either by polling or by push delivery to registered callbacks. The first
 * publish or read call runs initialize, which builds a fixed layout of exchanges and queues; later
 * calls only run ensureConnection, which reopens the connection or channel once it has closed.
 * Both helpers are synchronized on the instance and share m_im and m_ic with the public methods.
 * Strings are encoded and decoded with the single encoding read from configuration. The class is
 * also its own consumer and forwards each delivery to the accumulated callback delegate.
 */
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using RabbitMQ.Client.Exceptions;
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.Runtime.CompilerServices;
using Spring.Context.Support;
using vs.com.galretro.dds.rabbitmq.client.itf;
using vs.com.dalbero.easbg.easbu.dci.ped.impl;
using vs.com.dalbero.easbg.easbu.dci.ped.itf;
using vs.com.dalbero.gdsbg.easbu.dci.ped.itf;

namespace vs.com.galretro.dds.rabbitmq.client
{
    public class EntryPoint : DCIApplicationBase, IRabbitMQClient, IBasicConsumer
    {
        //member
        private volatile bool m_IsInitialized = false;

        Encoding m_encDefault;
        IModel m_im;
        IConnection m_ic;
        ConnectionFactory m_cf;

        //handler
        Action<string> m_actsBasicGetStringAsyncCallbacks;

        public EntryPoint(IDCIConfiguration idcic, IDCILog idcil) : base(idcic, idcil)
        {

            m_cf = new ConnectionFactory();
            // Each of the four keys must exist and GlobalParamMap must be a Dictionary<string,
            // object>; otherwise the cast or the lookup throws and construction fails.
            string sURI = ((Dictionary<string, object>)idcic.GlobalParamMap)["rabbitmq.server.address"].ToString();
            m_cf.Uri = new Uri(sURI);
            // Assigned after Uri, so these credentials replace any user info carried in the
            // address.
            m_cf.UserName = ((Dictionary<string, object>)idcic.GlobalParamMap)["rabbitmq.server.account"].ToString();
            m_cf.Password = ((Dictionary<string, object>)idcic.GlobalParamMap)["rabbitmq.server.password"].ToString();
            // An encoding name unknown to the runtime makes GetEncoding throw; this one encoding
            // serves publishing and both read paths.
            m_encDefault = Encoding.GetEncoding(((Dictionary<string, object>)idcic.GlobalParamMap)["rabbitmq.message.default.encoding"].ToString());
        }

        #region IRabbitMQClient Member
        public void BasicPublishString(string exchange, string routingKey, string sMsg, string contentType = "text/plain")
        {
            try
            {
                if (m_IsInitialized)
                    this.ensureConnection();
                else
                    this.initialize();
            }
            catch (BrokerUnreachableException eMQNotReady)
            {
                // The flag stays as it is, so a finished setup is not repeated and the queues
                // keep their messages once the broker is back.
                Console.WriteLine("{0}, {1}\n{2}", eMQNotReady.Message, eMQNotReady.InnerException.Message,eMQNotReady.StackTrace);
                // Wraps the broker error in a plain Exception that names the host taken from the
                // configured address, so the caller sees the failure.
                throw new Exception(String.Format("{0}, {1}, hostname = {2}", eMQNotReady.Message, eMQNotReady.InnerException.Message,m_cf.HostName), eMQNotReady);
            }
            IBasicProperties prop = m_im.CreateBasicProperties();
            prop.ContentType = contentType;
            // Exchange and routing key pass through unchanged; for example exg1 with Forward-RK1
            // reaches both que11 and que12 as bound in initialize.
            m_im.BasicPublish(exchange, routingKey, prop, m_encDefault.GetBytes(sMsg));
        }
        public string BasicGetStringAsync(string queue, IBasicConsumer ibc, Action<string> actsCallback)
        {
            // Registered before connecting, so the callback stays even when this call returns null
            // because the broker is unreachable.
            if (actsCallback != null)
                m_actsBasicGetStringAsyncCallbacks += actsCallback;
            try
            {
                if (m_IsInitialized)
                    this.ensureConnection();
                else
                    this.initialize();
            }
            catch (BrokerUnreachableException eMQNotReady)
            {
                Console.WriteLine("{0}, {1}\n{2}", eMQNotReady.Message, eMQNotReady.InnerException.Message, eMQNotReady.StackTrace);
                return null;
            }
            // Messages are auto-acknowledged once pushed; when ibc is supplied, the registered
            // callbacks fire only for consumers that use this instance. Returns the consumer tag.
            return m_im.BasicConsume(queue, true, (ibc == null) ? this : ibc);
        }
        public string BasicGetString(string queue)
        {
            try
            {
                if (m_IsInitialized)
                    this.ensureConnection();
                else
                    this.initialize();
            }
            catch (BrokerUnreachableException eMQNotReady)
            {
                Console.WriteLine("{0}, {1}\n{2}", eMQNotReady.Message, eMQNotReady.InnerException.Message, eMQNotReady.StackTrace);
                return null;
            }

            BasicGetResult resp;
            try
            {
                // A single auto-acknowledged fetch; a null result means the queue was empty, and
                // the method then returns null.
                resp = m_im.BasicGet(queue, true);
                if (resp != null)
                {
                    return m_encDefault.GetString(resp.Body, 0, resp.Body.Length);
                }
            }
            catch (OperationInterruptedException)
            {
                // An interrupted operation waits five seconds and then yields null, the same
                // result as an empty queue.
                System.Threading.Thread.Sleep(5000);
            }
            return null;
        }
        #endregion

        #region helper
        /// <summary>
        /// Synchronized locks on this instance, so concurrent first calls wait, and the later one
        /// returns at the flag check.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void initialize()
        {
            if (m_IsInitialized)
                return;

            this.ensureConnection();

            // Each exchange and queue is deleted before it is declared, so messages already in
            // que11, que21 or que12 are dropped on first setup. The queues are non-durable,
            // non-exclusive and not auto-deleted.
            m_im.ExchangeDelete("exg1");
            m_im.ExchangeDeclare("exg1", "direct");
            m_im.QueueDelete("que11");
            m_im.QueueDeclare("que11", false, false, false, null);
            m_im.QueueBind("que11", "exg1", "Forward-RK1");

            m_im.ExchangeDelete("exg2");
            m_im.ExchangeDeclare("exg2", "direct");
            m_im.QueueDelete("que21");
            m_im.QueueDeclare("que21", false, false, false, null);
            m_im.QueueBind("que21", "exg2", "Backward-RK1");

            // que12 is bound to both exchanges, so it gets copies of messages sent to exg1 with
            // Forward-RK1 and to exg2 with Backward-RK1.
            m_im.QueueDelete("que12");
            m_im.QueueDeclare("que12", false, false, false, null);
            m_im.QueueBind("que12", "exg1", "Forward-RK1");
            m_im.QueueBind("que12", "exg2", "Backward-RK1");

            // Set only after every declaration succeeds; if one throws, the next call runs the
            // whole setup again.
            m_IsInitialized = true;
        }
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void ensureConnection()
        {
            if (m_cf == null)
                throw new NullReferenceException("m_cf is NULL !");
            else
            {
                if (m_im != null)
                {
                    // An open channel is reused; one that is neither open nor closed is still
                    // shutting down, so the call throws instead of replacing it.
                    if (m_im.IsOpen)
                        return;
                    else if (!m_im.IsClosed)
                        throw new Exception("the mq channel connection is progressing...");
                    else
                        m_im = null;
                }
                // A closed channel on an open connection only needs a new channel; otherwise the
                // factory creates both again.
                if (m_ic != null)
                {
                    if (m_ic.IsOpen)
                    {
                        m_im = m_ic.CreateModel();
                        return;
                    }
                    else
                        m_ic = null;
                }
                // CreateConnection throws BrokerUnreachableException when no broker answers, and
                // the public methods catch it.
                m_ic = m_cf.CreateConnection();
                m_im = m_ic.CreateModel();
            }
        }
        #endregion

        public override bool init()
        {
            base.init();
            Console.Out.WriteLine(Assembly.GetExecutingAssembly().FullName +
                ": init() is called.");

            return true;
        }

        public override bool start()
        {
            base.start();
            Console.Out.WriteLine(Assembly.GetExecutingAssembly().FullName +
                ": start() is called.");

            // Loads the Spring application context before the loop begins.
            ContextRegistry.GetContext();
            // Blocks the calling thread and sends a heartbeat every three seconds until IsStopped
            // turns true; a failed heartbeat is logged and the loop continues.
            while (!IsStopped)
            {
                try
                {
                    this.DCIProcessLife.onHeartBeating();
                }
                catch (Exception exp)
                {
                    log(LOG_LEVEL.ERROR,
                        "Intertimer_Tick(): DCIProcessLife.onHeartBeating(): is failed.\n" +
                        exp);
                }
                System.Threading.Thread.Sleep(3000);
            }

            Console.Out.WriteLine("EntryPoint.Intertimer_Tick(): down.");
            return true;
        }

        public override void stop()
        {
            base.stop();
            // Closing the connection closes its channel too; a later call opens both again.
            if (m_ic != null && m_ic.IsOpen)
                m_ic.Close();
        }

        #region IBasicConsumer Member

        public event EventHandler<ConsumerEventArgs> ConsumerCancelled;

        public void HandleBasicCancel(string consumerTag)
        {
            throw new NotSupportedException();
        }

        public void HandleBasicCancelOk(string consumerTag)
        {
            throw new NotSupportedException();
        }

        public void HandleBasicConsumeOk(string consumerTag)
        {
        }

        public void HandleBasicDeliver(string consumerTag, ulong deliveryTag, bool redelivered, string exchange, string routingKey, IBasicProperties properties, byte[] body)
        {
            // Decodes with the configured encoding and calls the registered callbacks in the order
            // they were added; with none registered, the message is discarded after its automatic
            // acknowledgement.
            string resp = m_encDefault.GetString(body, 0, body.Length);
            if (m_actsBasicGetStringAsyncCallbacks != null)
                m_actsBasicGetStringAsyncCallbacks(resp);
        }

        public void HandleModelShutdown(object model, ShutdownEventArgs reason)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Reading this throws, as do the cancel and shutdown notifications, so this consumer only
        /// handles consume-ok and deliveries.
        /// </summary>
        public IModel Model
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        #endregion

    }

    /// <summary>
    /// Carries only a message and an inner exception.
    /// </summary>
    [Serializable]
    public class MQServerNotReadyException : Exception 
    {
        public MQServerNotReadyException(string sMsg, Exception innerExp) :
            base(sMsg, innerExp) { }
    }
}
