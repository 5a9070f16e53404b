/*
 * Checks the state right after App.Start and two pointer interactions on it: the example graph of
 * four nodes and three wires in Editor mode computing 15, hover hints on a Minus node, and the
 * long press that opens node creation. Views are read from the main object's private fields by
 * name.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Nodegram.Tests
{
    /// <summary>The UI that SetupUIHierarchy builds, seen through the boot and the pointer.</summary>
    public class StartupTests
    {
        [Fact]
        public void BootShowsTheExampleGraphRunningInTheEditor()
        {
            var main = App.Start();

            Assert.Equal(AppMode.Editor, NodegramStateManager.Instance.CurrentMode);
            var nodes = App.Get<Dictionary<string, NodeUI>>(main, "activeNodes");
            Assert.Equal(new[] { "const_1", "const_2", "plus_1", "print_1" }, nodes.Keys);
            Assert.All(nodes.Values, n => Assert.True(n.gameObject.activeInHierarchy));
            Assert.Equal(3, App.Get<List<ConnectionLineUI>>(main, "activeLines").Count);
            StandIn.Step();
            // The output is computed on the first step: 10 + 5 = 15.
            Assert.Equal("15", nodes["print_1"].valueText.text);
            Assert.True(App.Get<GameObject>(main, "playButton").activeInHierarchy);
            var menu = App.Get<GameObject>(main, "menuButton");
            Assert.True(menu.activeInHierarchy);
            Assert.Equal("MENU", menu.GetComponentInChildren<Text>().text);
        }

        [Fact]
        public void PortHintsShownByHoverGoWhenThePointerLeaves()
        {
            var main = App.Start();
            main.Document.nodes.Add(new NodeData { id = "minus", type = NodeType.Minus, position = new Vector2(0f, -300f) });
            App.Call(main, "RebuildUI");
            var minus = App.Get<Dictionary<string, NodeUI>>(main, "activeNodes")["minus"];
            // Includes inactive Text children, so hidden hints are still listed; the Minus node
            // carries two DescText hints, and their visibility is compared in order.
            IEnumerable<bool> hints() => minus.GetComponentsInChildren<Text>(true).Where(t => t.name == "DescText").Select(t => t.gameObject.activeInHierarchy);

            StandIn.PointerMove(App.Center(minus));
            StandIn.Step();
            Assert.Equal(new[] { true, true }, hints());
            // Moving to the screen origin takes the pointer off the node, which must hide both
            // hints.
            StandIn.PointerMove(Vector2.zero);
            StandIn.Step();
            Assert.Equal(new[] { false, false }, hints());
        }

        [Fact]
        public void LongPressOnBackgroundOpensCreateNodeAndPlusAddsANode()
        {
            var main = App.Start();
            StandIn.Step(30);   // past the background's double-press window after startup

            // A long press 40 pixels inside the editor panel's corner lands on the background and
            // switches to CreateNode mode.
            App.LongPress(App.Corner(App.Get<GameObject>(main, "editorPanel")) + new Vector2(40f, 40f));
            Assert.Equal(AppMode.CreateNode, NodegramStateManager.Instance.CurrentMode);

            var plus = App.Get<GameObject>(main, "createNodePanel").GetComponentsInChildren<Button>().Single(b => b.name == "PlusBtn");
            App.Tap(plus.gameObject);

            Assert.Equal(AppMode.Editor, NodegramStateManager.Instance.CurrentMode);
            // PlusBtn adds a second Plus next to the example's plus_1 and returns to Editor, so
            // five node views exist.
            Assert.Equal(2, main.Document.nodes.Count(n => n.type == NodeType.Plus));
            Assert.Equal(5, App.Get<Dictionary<string, NodeUI>>(main, "activeNodes").Count);
        }
    }
}
