/*
 * Pins single behaviours of panning, view fitting, dragging a parent together with its child,
 * cloning and the YAML round trip, each with its own small document. The pointer tests drive the
 * running app through App and StandIn. The YAML tests call NodegramYaml.Serialize and Deserialize
 * directly and compare the values read back, one of them under a culture whose decimal separator
 * is a comma.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Nodegram.Tests
{
    /// <summary>Each slip that gave a wrong result, one test each.</summary>
    public class SlipTests
    {
        [Fact]
        public void ABackgroundDragPansTheLayoutView()
        {
            var main = App.Start();
            NodegramStateManager.Instance.ChangeMode(AppMode.Layout);
            StandIn.Step(30);   // past the background's double-press window
            var view = App.Get<RectTransform>(main, "layoutViewContainer");
            Vector2 before = view.anchoredPosition;

            // The drag starts 40 pixels inside the layout panel's corner and moves by 100 by 50
            // screen pixels.
            App.Drag(App.Corner(App.Get<GameObject>(main, "layoutPanel")) + new Vector2(40f, 40f), new Vector2(100f, 50f));

            // The view follows the finger: screen pixels are turned into canvas units.
            Vector2 expected = before + new Vector2(100f, 50f) / App.Get<Canvas>(main, "mainCanvas").scaleFactor;
            // For example, at a scale factor of 2 the view moves by 50 by 25; the check holds to
            // three decimal places.
            Assert.Equal(expected.x, view.anchoredPosition.x, 3);
            Assert.Equal(expected.y, view.anchoredPosition.y, 3);
        }

        [Fact]
        public void FitViewZoomsOutToTheEditorFloorOf02()
        {
            var main = App.Start();
            // Fitting two nodes 40000 units apart would need a scale far below 0.2, so the result
            // shows the lower clamp, checked to four places.
            main.Document.nodes[0].position = new Vector2(-20000f, 0f);
            main.Document.nodes[1].position = new Vector2(20000f, 0f);
            main.FitViewToAllNodes();
            Assert.Equal(0.2f, App.Get<RectTransform>(main, "viewContainer").localScale.x, 4);
        }

        [Fact]
        public void DraggingASelectedParentWithItsSelectedChildMovesTheChildOnce()
        {
            var main = App.Start();
            var parent = new NodeData { id = "p", type = NodeType.Rect, layoutPosition = new Vector2(-200f, 0f), layoutWidthRatio = 100f, fontSize = 100 };
            var child = new NodeData { id = "c", type = NodeType.Rect, layoutPosition = new Vector2(200f, 0f), layoutWidthRatio = 100f, fontSize = 100, parentNodeId = "p" };
            main.Document.nodes.AddRange(new[] { parent, child });
            // Both nodes are selected, so the drag reaches the child both as a selected node and
            // as the parent's child, and it must still move only once.
            main.selectedNodeIds.UnionWith(new[] { "p", "c" });
            NodegramStateManager.Instance.ChangeMode(AppMode.Layout);

            var objects = App.Get<Dictionary<string, LayoutObjectUI>>(main, "activeLayoutObjects");
            App.Drag(App.Center(objects["p"]), new Vector2(80f, 0f));

            Assert.NotEqual(-200f, parent.layoutPosition.x);
            // The child starts 400 to the right of the parent (200 minus -200), and that gap must
            // survive the drag.
            Assert.Equal(parent.layoutPosition.x + 400f, child.layoutPosition.x, 3);
        }

        [Fact]
        public void CloneKeepsTheStopButtonColour()
        {
            Assert.Equal(5, new NodeData { stopButtonColorIndex = 5 }.Clone().stopButtonColorIndex);
        }

        [Fact]
        public void YamlUnescapesQuotesAndBackslashesAndKeepsTheKeysAfterThem()
        {
            var doc = new NodegramDocument();
            // The text holds quotes, a comma, a backslash and a newline, and the coordMode and
            // layer keys written after it must still read back as 0 and 7.
            doc.nodes.Add(new NodeData { type = NodeType.Text, textValue = "He said \"hi\", ok \\o/\nbye", coordMode = 0, layer = 7 });

            var back = NodegramYaml.Deserialize(NodegramYaml.Serialize(doc)).nodes[0];

            Assert.Equal("He said \"hi\", ok \\o/\nbye", back.textValue);
            Assert.Equal((0, 7), (back.coordMode, back.layer));
        }

        [Fact]
        public void YamlWritesFractionsWithAPointUnderACommaCulture()
        {
            var doc = new NodegramDocument();
            doc.nodes.Add(new NodeData { type = NodeType.Array, position = new Vector2(1.5f, -2.25f), arrayInitValues = new[] { 1.5f, 0f, 2f }, layer = 3 });
            NodeData back = null;

            // Writing and reading both happen under the comma culture, so the numbers must be
            // written with a point for 1.5, -2.25 and the array to come back unchanged.
            App.InCommaCulture(() => back = NodegramYaml.Deserialize(NodegramYaml.Serialize(doc)).nodes[0]);

            Assert.Equal(new Vector2(1.5f, -2.25f), back.position);
            Assert.Equal(new[] { 1.5f, 0f, 2f }, back.arrayInitValues);
            Assert.Equal(3, back.layer);
        }
    }
}
