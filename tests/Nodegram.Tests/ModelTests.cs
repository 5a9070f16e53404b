/*
 * Builds small NodegramDocument graphs in code and checks the model without any UI: a YAML round
 * trip, the texture run-length codec, Clone as an undo snapshot, and how NodegramEngine evaluates
 * Plus, Compare, Counter, Trigger and Random nodes. The Add, Link and Run helpers give every test
 * the same path: append nodes with ids taken from the node count, append connections by id, then
 * call Execute and read results through its callback or GetOutputValue. The Counter, Trigger and
 * Random tests keep one engine across several Execute calls, so what a node holds after one frame
 * feeds the next.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Nodegram.Tests
{
    /// <summary>The parts that run without the UI: YAML, texture codec, document clone, engine.</summary>
    public class ModelTests
    {
        /// <summary>
        /// Ids come from the current node count, so the first node is "n0" and the third "n2"; they
        /// stay unique only while nodes are appended and never removed.
        /// </summary>
        static NodeData Add(NodegramDocument d, NodeType t, float cv = 0f)
        {
            var n = new NodeData { id = "n" + d.nodes.Count, type = t, constValue = cv };
            d.nodes.Add(n);
            return n;
        }

        /// <summary>
        /// Only the input port is set; the output port keeps its default, so every link here leaves
        /// port 0 of the source node.
        /// </summary>
        static void Link(NodegramDocument d, NodeData from, NodeData to, int port = 0)
        {
            d.connections.Add(new ConnectionData { outputNodeId = from.id, inputNodeId = to.id, inputPortIndex = port });
        }

        /// <summary>
        /// Keeps the last string the engine reports for each node id; a repeated id overwrites the
        /// earlier one.
        /// </summary>
        static Dictionary<string, string> Run(NodegramEngine e)
        {
            var shown = new Dictionary<string, string>();
            e.Execute((id, s) => shown[id] = s);
            return shown;
        }

        [Fact]
        public void YamlRoundTripKeepsNodesLinksTagsAndTexture()
        {
            var doc = new NodegramDocument();
            var c = Add(doc, NodeType.Const, 10f);
            c.position = new Vector2(12f, -40f);
            c.visible = false;
            c.objectTag = "player";
            var text = Add(doc, NodeType.Text);
            // The text holds a comma and a colon, both meaningful in YAML, so it must come back
            // unchanged after Serialize and Deserialize.
            text.textValue = "a, b: c";
            var tex = Add(doc, NodeType.Texture);
            text.parentNodeId = tex.id;   // a later node: resolved in the second pass
            tex.parentNodeId = c.id;
            // "gone" names no node; the assert below expects it dropped while the other two ids
            // keep their order.
            tex.textureParentIds = new List<string> { c.id, "gone", text.id };
            // Every seventh pixel is transparent (-1) and the rest hold values from 0 to 28 (255 /
            // 9), so the codec meets both repeated and single values.
            tex.texturePixels = Enumerable.Range(0, 256).Select(i => i % 7 == 0 ? -1 : i / 9).ToArray();
            Link(doc, c, text, 1);
            // A link from a node that does not exist; Assert.Single below expects only the real
            // link to survive the load.
            doc.connections.Add(new ConnectionData { outputNodeId = "gone", inputNodeId = text.id });
            doc.tags.AddRange(new[] { "player", "enemy" });

            var back = NodegramYaml.Deserialize(NodegramYaml.Serialize(doc));

            Assert.Equal(new[] { NodeType.Const, NodeType.Text, NodeType.Texture }, back.nodes.Select(n => n.type));
            var (c2, text2, tex2) = (back.nodes[0], back.nodes[1], back.nodes[2]);
            Assert.Equal(new Vector2(12f, -40f), c2.position);
            Assert.Equal(10f, c2.constValue);
            Assert.False(c2.visible);
            Assert.Equal("player", c2.objectTag);
            Assert.Equal("a, b: c", text2.textValue);
            Assert.Equal(tex2.id, text2.parentNodeId);
            Assert.Equal(c2.id, tex2.parentNodeId);
            Assert.Equal(new[] { c2.id, text2.id }, tex2.textureParentIds);
            Assert.Equal(tex.texturePixels, tex2.texturePixels);
            Assert.Equal(new[] { "player", "enemy" }, back.tags);
            var link = Assert.Single(back.connections);
            Assert.Equal((c2.id, 0, text2.id, 1), (link.outputNodeId, link.outputPortIndex, link.inputNodeId, link.inputPortIndex));
        }

        [Fact]
        public void TextureCodecRunLengthEncodes()
        {
            var px = new[] { 3, 3, 3, 5 };
            // 3 x3 as a run, 5 alone, then 252 transparent pixels as a run
            Assert.Equal("830305FFFC", NodegramYaml.EncodeTexture(px));
            // Decoding fills the image out to 256 pixels, so the expected list is the four pixels
            // followed by 252 transparent ones.
            Assert.Equal(px.Concat(Enumerable.Repeat(-1, 252)), NodegramYaml.DecodeTexture("830305FFFC"));
            // 256 transparent pixels: a run is at most 255, the last one is written alone
            Assert.Equal("FFFF7F", NodegramYaml.EncodeTexture(null));
            Assert.Equal(Enumerable.Repeat(-1, 256), NodegramYaml.DecodeTexture("FFFF7F"));
        }

        [Fact]
        public void CloneIsAnIndependentUndoSnapshot()
        {
            var doc = new NodegramDocument();
            var a = Add(doc, NodeType.Array, 3f);
            a.arrayValues[0] = 1f;
            a.arrayInitValues = new[] { 1f };
            a.texturePixels = new int[256];
            a.textureParentIds.Add("x");
            Link(doc, a, Add(doc, NodeType.Text));
            doc.tags.Add("t");

            // Each change after this line touches a different part of the document (a scalar, two
            // arrays, pixels, a list, a connection, the node list, the tags); each assert below
            // fails if Clone shares that part instead of copying it.
            var snap = doc.Clone();
            a.constValue = 9f;
            a.arrayValues[0] = a.arrayInitValues[0] = 2f;
            a.texturePixels[0] = 5;
            a.textureParentIds.Add("y");
            doc.connections[0].inputPortIndex = 1;
            doc.nodes.Add(new NodeData());
            doc.tags.Add("u");

            var s = snap.nodes[0];
            // The snapshot still has two nodes, the Array and the Text, and the Array keeps the
            // values it had before the changes.
            Assert.Equal((2, a.id, 3f, 1f, 1f, 0), (snap.nodes.Count, s.id, s.constValue, s.arrayValues[0], s.arrayInitValues[0], s.texturePixels[0]));
            Assert.Equal(new[] { "x" }, s.textureParentIds);
            Assert.Equal(0, snap.connections[0].inputPortIndex);
            Assert.Equal(new[] { "t" }, snap.tags);
        }

        [Fact]
        public void ExecuteSumsIntoText()
        {
            var doc = new NodegramDocument();
            var plus = Add(doc, NodeType.Plus);
            Link(doc, Add(doc, NodeType.Const, 10f), plus);
            Link(doc, Add(doc, NodeType.Const, 5f), plus);
            var wired = Add(doc, NodeType.Text);
            // 10 + 5 reaches the wired Text as "15", with no decimal part.
            Link(doc, plus, wired);
            var unwired = Add(doc, NodeType.Text);
            // An unwired Text shows its own textValue instead of a computed value.
            unwired.textValue = "hello";

            var shown = Run(new NodegramEngine(doc));

            Assert.Equal("15", shown[wired.id]);
            Assert.Equal("hello", shown[unwired.id]);
        }

        [Fact]
        public void CompareModes()
        {
            // expected for (10, 5) and (5, 5) in the modes == > < != >= <=
            var expected = new[] { "0 1", "1 0", "0 0", "1 0", "1 1", "0 1" };
            for (int mode = 0; mode < 6; mode++)
            {
                var got = new List<string>();
                foreach (float left in new[] { 10f, 5f })
                {
                    var doc = new NodegramDocument();
                    var cmp = Add(doc, NodeType.Compare);
                    cmp.compareMode = mode;
                    // Port 0 is the left operand and port 1 the right; in mode 2 (<) both 10 < 5
                    // and 5 < 5 are false, giving "0 0".
                    Link(doc, Add(doc, NodeType.Const, left), cmp, 0);
                    Link(doc, Add(doc, NodeType.Const, 5f), cmp, 1);
                    var text = Add(doc, NodeType.Text);
                    Link(doc, cmp, text);
                    got.Add(Run(new NodegramEngine(doc))[text.id]);
                }
                Assert.Equal(expected[mode], string.Join(" ", got));
            }
        }

        [Fact]
        public void CounterAddsInputEachFrameAndClampsOrLoops()
        {
            var doc = new NodegramDocument();
            var four = Add(doc, NodeType.Const, 4f);
            var counters = new List<NodeData>();
            // free, fixed 0..10, loop 0..10, loop with an empty range (left unwrapped)
            foreach (var (type, max) in new[] { (0, 10f), (1, 10f), (2, 10f), (2, 0f) })
            {
                var n = Add(doc, NodeType.Counter);
                n.counterType = type;
                n.counterMax = max;
                Link(doc, four, n);
                counters.Add(n);
            }
            var engine = new NodegramEngine(doc);
            // Three frames of +4 each: the free counter reaches 12; the fixed one goes 4, 8, then
            // clamps at 10; the looping one goes 4, 8, 12 and wraps to 2; the empty range leaves
            // 12. A null callback is passed, since only counterValue is read.
            for (int i = 0; i < 3; i++) engine.Execute(null);

            Assert.Equal(new[] { 12f, 10f, 2f, 12f }, counters.Select(n => n.counterValue));
        }

        [Fact]
        public void TriggerFiresOnceAfterDelayOnRisingEdge()
        {
            var doc = new NodegramDocument();
            var input = Add(doc, NodeType.Const);
            var late = Add(doc, NodeType.Trigger);
            late.triggerDelay = 2;
            var now = Add(doc, NodeType.Trigger);
            now.triggerDelay = -1;   // negative counts as 0
            Link(doc, input, late);
            Link(doc, input, now);
            var engine = new NodegramEngine(doc);

            var got = new List<string>();
            // Frame 0 is a rising edge, so "now" fires at once and "late" fires two frames later,
            // at frame 2, while the input is still high; frame 4 is a new rising edge, so "now"
            // fires again and "late" would only fire at frame 6.
            foreach (float v in new[] { 1f, 1f, 1f, 0f, 1f })
            {
                input.constValue = v;
                engine.Execute(null);
                // Joins the two outputs, each "0" or "1", into one string per frame.
                got.Add(engine.GetOutputValue(late.id, 0) + "" + engine.GetOutputValue(now.id, 0));
            }
            Assert.Equal(new[] { "01", "00", "10", "00", "01" }, got);
        }

        [Fact]
        public void RandomRegeneratesUnlessWiredToZero()
        {
            var doc = new NodegramDocument();
            var free = Add(doc, NodeType.Random, 6f);
            var input = Add(doc, NodeType.Const, 0f);
            var held = Add(doc, NodeType.Random, 6f);
            Link(doc, input, held);
            var engine = new NodegramEngine(doc);
            var seen = new HashSet<float>();
            var heldSeen = new HashSet<float>();
            // 300 frames make it nearly certain that all six values of the free node appear; the
            // chance that one is missing is about 6 × (5/6)^300.
            for (int i = 0; i < 300; i++)
            {
                engine.Execute(null);
                seen.Add(engine.GetOutputValue(free.id, 0));
                heldSeen.Add(engine.GetOutputValue(held.id, 0));
            }
            // 0 up to floor(constValue), exclusive
            Assert.Equal(new[] { 0f, 1f, 2f, 3f, 4f, 5f }, seen.OrderBy(v => v));
            // wired to 0: generated once, then held
            Assert.True(held.randomInitialized);
            Assert.Single(heldSeen);
            // Planting 99, outside the 0..5 range, shows that a nonzero input makes the node
            // produce a fresh value instead of returning the stored one.
            held.randomLastValue = 99f;
            input.constValue = 1f;
            engine.Execute(null);
            Assert.InRange(engine.GetOutputValue(held.id, 0), 0f, 5f);
        }
    }
}
