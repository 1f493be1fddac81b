/*
 * Contract for publishing strings to an exchange and reading them from a queue, by polling or
 * through a consumer callback.
 */
using System;
using RabbitMQ.Client;

namespace vs.com.galretro.dds.rabbitmq.client.itf
{
    public interface IRabbitMQClient
    {
        void BasicPublishString(string exchange, string routingKey, string sMsg, string contentType = "text/plain");

        string BasicGetStringAsync(string queue, IBasicConsumer ibc, Action<string> actsCallback);

        string BasicGetString(string queue);
	}
}
