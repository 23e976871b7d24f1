/*
 * Checks how FlowData reads and writes fields in its JObject and how its extensions convert them.
 * It also checks the group node's indexer, which returns a FlowData as it is and wraps anything
 * else as an empty one.
 */
using System;
using System.Linq;
using Garretor.DataLinkBus.DataFlow.Extensions;
using Newtonsoft.Json.Linq;
using Xunit;
using static Garretor.DataLinkBus.DataFlow.Tests.TestChain;

namespace Garretor.DataLinkBus.DataFlow.Tests
{
    public class FlowDataTests
    {
        [Fact]
        public void IndexerIgnoresCaseAndRejectsUnsupportedValues()
        {
            var flow = new FlowData { Value = JObject.Parse("{\"Id\":1}") };
            // Field names match regardless of case. Setting "id" overwrites the existing "Id"
            // rather than adding a new field, so only Id and Tags remain.
            flow["id"] = 5;
            flow["Tags"] = new[] { "a", "b" };

            Assert.Equal(5, flow["ID"].TypeCast<int>());
            Assert.Equal(new[] { "Id", "Tags" }, ((JObject)flow.Value).Properties().Select(p => p.Name));
            Assert.Null(flow["Missing"]);
            // Add throws when the name already exists, unlike the indexer, which overwrites.
            Assert.Throws<ArgumentException>(() => flow.Add("Id", 6));
            // The setter and Add both reject values that cannot go into the JObject, here a Uri.
            var ex = Assert.Throws<Exception>(() => flow["Id"] = new Uri("http://127.0.0.1/"));
            Assert.Equal("Set Wrong Format In JObject", ex.Message);
            ex = Assert.Throws<Exception>(() => flow.Add("Link", new Uri("http://127.0.0.1/")));
            Assert.Equal("Set Wrong Format In JObject", ex.Message);
        }

        [Fact]
        public void NodeIndexerWrapsOnlyFlowData()
        {
            var group = new DataFlowGroupBase();
            group.AddFlowNode(Config(27300), "A", 1, null, IP, null, Logger);
            var flow = new FlowData { Value = new JObject() };

            Assert.Same(flow, group["A"][flow]);
            var empty = group["A"]["not a flow"];
            Assert.Empty((JObject)empty.Value);
            Assert.Null(empty["Id"]);
        }

        [Fact]
        public void ExtensionsConvertFieldsAndTranslateValue()
        {
            var flow = new FlowData { Value = JObject.Parse("{\"Id\":\"42\",\"At\":\"2026-12-13T08:00:00\"}") };

            Assert.Equal(42, flow["Id"].TypeCast<int>());
            Assert.Equal(new DateTime(2026, 12, 13, 8, 0, 0), flow["at"].TypeCast<DateTime>());
            // A plain int is not a field value, so TypeCast gives 0 rather than 42.
            Assert.Equal(0, 42.TypeCast<int>());
            Assert.Same(flow.Value, flow.Translate<JObject>());
            Assert.Equal(42, flow.Translate<Reading>().Id);
            // Value is an object, so translating it to an array gives null instead of throwing.
            Assert.Null(flow.Translate<JArray>());
        }

        class Reading
        {
            public int Id { get; set; }
        }
    }
}
