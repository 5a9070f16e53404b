/*
 * Drives the property dialog end to end: each test starts the app, opens a node's or layout
 * object's dialog with a double tap, and works its fields, buttons, dropdowns or palette through
 * simulated pointer and typing. It then checks both the document's NodeData and the on-screen
 * views. Private fields of the main object are reached by name through App.Get and App.Call, so
 * renaming such a field breaks these tests. In the example graph const_1 holds 10 and const_2
 * holds 5, both feeding plus_1 and then print_1, so outputs such as 15, 47, 0 or 1 follow from the
 * values typed or picked. Undo and redo are checked after edits, deletes and texture painting,
 * which pins how many undo steps each action records.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Nodegram.Tests
{
    /// <summary>The property dialog and its palette, opened and used through the pointer.</summary>
    public class PropertyDialogTests
    {
        /// <summary>
        /// Each test that relies on a double tap starts here, so the first tap of its pair is not
        /// taken as the second tap of the startup press.
        /// </summary>
        static NodegramMain StartPastDoubleTapWindow()
        {
            var main = App.Start();
            StandIn.Step(30);   // a first press within 0.3 s of the start already counts as a double tap
            return main;
        }

        /// <summary>
        /// Fetches the main object's map from node id to node view on every call, so a test sees
        /// the map as it stands after a rebuild, delete or undo.
        /// </summary>
        static Dictionary<string, NodeUI> Nodes(NodegramMain main) => App.Get<Dictionary<string, NodeUI>>(main, "activeNodes");

        /// <summary>
        /// Two taps on the same object with nothing between them, which the tests use to open the
        /// property dialog of a node or layout object.
        /// </summary>
        static void DoubleTap(Component target)
        {
            App.Tap(target.gameObject);
            App.Tap(target.gameObject);
        }

        /// <summary>
        /// Taps whatever GameObject the main object holds in the named field, such as closeButton
        /// or deleteButton.
        /// </summary>
        static void TapField(NodegramMain main, string field) => App.Tap(App.Get<GameObject>(main, field));

        [Fact]
        public void ConstValueTypedInTheDialogRunsThroughTheGraphAndUndoes()
        {
            // Typing 42 into const_1 and closing the dialog must update the node view at once and
            // the graph output after one step (42 + 5 = 47), and one undo must bring back the
            // original 10.
            var main = StartPastDoubleTapWindow();
            DoubleTap(Nodes(main)["const_1"]);
            Assert.True(App.Get<GameObject>(main, "propertyInputFieldGroup").activeInHierarchy);
            var field = App.Get<InputField>(main, "propertyInputField");
            // The field is filled from the node's current value when the dialog opens.
            Assert.Equal("10", field.text);

            StandIn.Type(field, "42");
            TapField(main, "closeButton");
            Assert.False(App.Get<GameObject>(main, "propertyDialog").activeSelf);
            Assert.Equal("42", Nodes(main)["const_1"].valueText.text);
            // print_1 is read only after a frame step, because the output is recomputed on the
            // step.
            StandIn.Step();
            Assert.Equal("47", Nodes(main)["print_1"].valueText.text);

            main.Undo();
            Assert.Equal("10", Nodes(main)["const_1"].valueText.text);
        }

        [Fact]
        public void PickedCompareModeDrivesTheOutput()
        {
            var main = StartPastDoubleTapWindow();
            // Wires const_1 and const_2 into ports 0 and 1 of a new Compare node and moves
            // print_1's input from plus_1 to it; RebuildUI then creates the views the taps below
            // need.
            main.Document.nodes.Add(new NodeData { id = "cmp", type = NodeType.Compare, position = new Vector2(-140f, -350f) });
            main.Document.connections.Add(new ConnectionData { outputNodeId = "const_1", inputNodeId = "cmp" });
            main.Document.connections.Add(new ConnectionData { outputNodeId = "const_2", inputNodeId = "cmp", inputPortIndex = 1 });
            main.Document.connections.Find(c => c.inputNodeId == "print_1").outputNodeId = "cmp";
            App.Call(main, "RebuildUI");
            StandIn.Step();
            Assert.Equal("0", Nodes(main)["print_1"].valueText.text);   // 10 == 5

            DoubleTap(Nodes(main)["cmp"]);
            // Option index 1 of the mode dropdown changes the comparison, and the 0 or 1 result
            // shows up only after the next step.
            StandIn.PickOption(App.Get<Dropdown>(main, "compareModeDropdown"), 1);
            StandIn.Step();
            Assert.Equal("1", Nodes(main)["print_1"].valueText.text);   // 10 > 5
        }

        [Fact]
        public void CounterTypeShowsItsMinAndMaxRows()
        {
            // A new Counter opens with its min row hidden, and picking counter type 1 must show
            // the row immediately, with no step, and store 1 in counterType.
            var main = StartPastDoubleTapWindow();
            main.Document.nodes.Add(new NodeData { id = "cnt", type = NodeType.Counter, position = new Vector2(-140f, -350f) });
            App.Call(main, "RebuildUI");
            DoubleTap(Nodes(main)["cnt"]);
            var min = App.Get<GameObject>(main, "counterMinGroup");
            Assert.False(min.activeSelf);

            StandIn.PickOption(App.Get<Dropdown>(main, "counterTypeDropdown"), 1);
            Assert.True(min.activeSelf);
            Assert.Equal(1, main.Document.nodes.Find(n => n.id == "cnt").counterType);
        }

        [Fact]
        public void PaletteColourPickedForARectColoursItsLayoutObject()
        {
            var main = StartPastDoubleTapWindow();
            // The 30 frames after switching to layout mode come before the double tap, as at
            // startup.
            main.Document.nodes.Add(new NodeData { id = "rect", type = NodeType.Rect, layoutPosition = new Vector2(-500f, 0f), layoutWidthRatio = 200f, fontSize = 200 });
            NodegramStateManager.Instance.ChangeMode(AppMode.Layout);
            StandIn.Step(30);
            var rect = App.Get<Dictionary<string, LayoutObjectUI>>(main, "activeLayoutObjects")["rect"];
            DoubleTap(rect);
            TapField(main, "colorSettingButton");
            Assert.True(App.Get<GameObject>(main, "colorPaletteDialog").activeSelf);

            // One tap on swatch 23 must store 23 in textColorIndex, which a Rect uses for its
            // shape colour, tint the shape image with palette entry 23, and close the palette.
            App.Tap(App.Get<GameObject[]>(main, "colorSwatchGos")[23]);
            Assert.Equal(23, main.Document.nodes.Find(n => n.id == "rect").textColorIndex);
            Assert.Equal(NodeData.RGB8Colors[23], rect.shapeImage.color);
            Assert.False(App.Get<GameObject>(main, "colorPaletteDialog").activeSelf);
        }

        [Fact]
        public void DeleteRemovesTheNodeWithItsWiresAndDuplicateAddsACopy()
        {
            // Deleting const_2 must remove the node, every wire leaving it and its view;
            // duplicating const_1 then adds a second Const of value 10, so the node views go from
            // 3 back to 4.
            var main = StartPastDoubleTapWindow();
            DoubleTap(Nodes(main)["const_2"]);
            TapField(main, "deleteButton");
            Assert.DoesNotContain(main.Document.nodes, n => n.id == "const_2");
            Assert.DoesNotContain(main.Document.connections, c => c.outputNodeId == "const_2");
            Assert.False(Nodes(main).ContainsKey("const_2"));

            DoubleTap(Nodes(main)["const_1"]);
            TapField(main, "duplicateButton");
            Assert.Equal(2, main.Document.nodes.Count(n => n.type == NodeType.Const && n.constValue == 10f));
            Assert.Equal(4, Nodes(main).Count);
        }

        [Fact]
        public void OneUndoTakesBackOneDelete()
        {
            // The edit and the delete are separate undo steps: the first undo brings back only the
            // deleted node, and the second takes back the edit that set 42.
            var main = StartPastDoubleTapWindow();
            DoubleTap(Nodes(main)["const_1"]);
            StandIn.Type(App.Get<InputField>(main, "propertyInputField"), "42");
            TapField(main, "closeButton");
            DoubleTap(Nodes(main)["const_2"]);
            TapField(main, "deleteButton");

            main.Undo();
            Assert.True(Nodes(main).ContainsKey("const_2"));
            main.Undo();
            Assert.Equal("10", Nodes(main)["const_1"].valueText.text);
        }

        [Fact]
        public void UndoBringsBackABandDeleteAndRedoTakesItAwayAgain()
        {
            var main = StartPastDoubleTapWindow();
            // World-space pivot of a node view, used to place the band corners relative to the
            // nodes instead of at fixed screen points.
            Vector2 Pivot(string id) => Nodes(main)[id].transform.position;
            // The band runs from above and left of const_1 to below const_2, ending halfway
            // between plus_1 and print_1, so it takes in the other three nodes and leaves print_1
            // outside.
            Vector2 from = new Vector2(Pivot("const_1").x - 150f, Pivot("const_1").y + 150f);
            Vector2 to = new Vector2((Pivot("plus_1").x + Pivot("print_1").x) / 2f, Pivot("const_2").y - 150f);
            // A first press and release on the background, each followed by a step, so that the
            // drag after it counts as the second press.
            StandIn.PointerDown(from); StandIn.Step(); StandIn.PointerUp(); StandIn.Step();
            App.Drag(from, to - from);   // a second press on the background draws a selection band
            // A long press on a selected node opens the multi-select menu, whose delete removes
            // all three selected nodes at once; one undo brings all three back, and redo removes
            // them again.
            App.LongPress(App.Center(Nodes(main)["plus_1"]));
            App.Tap(App.Get<GameObject>(main, "multiSelectMenu").transform.Find("Panel/DeleteButton").gameObject);
            Assert.Equal(new[] { "print_1" }, Nodes(main).Keys);

            main.Undo();
            Assert.Equal(4, Nodes(main).Count);
            main.Redo();
            Assert.Equal(new[] { "print_1" }, Nodes(main).Keys);
        }

        [Fact]
        public void ClosingTheTextureEditorIsOneUndoStep()
        {
            var main = StartPastDoubleTapWindow();
            main.Document.nodes.Add(new NodeData { id = "tex", type = NodeType.Texture, position = new Vector2(-140f, -350f) });
            // Records a state where the texture node exists but is unpainted, giving the undo
            // below a base to return to.
            main.RecordStateForUndo();   // as adding a node from the menu does
            App.Call(main, "RebuildUI");
            DoubleTap(Nodes(main)["tex"]);
            TapField(main, "textureOpenButton");
            // Painting cell 0 and then closing the editor with TexClose is expected to record the
            // painting as a single undo step.
            App.Tap(App.Get<Image[]>(main, "textureEditCells")[0].gameObject);
            App.Tap(App.Get<GameObject>(main, "textureEditPanel").transform.Find("TexClose").gameObject);
            NodeData Tex() => main.Document.nodes.Find(n => n.id == "tex");
            int painted = Tex().texturePixels[0];
            // The undo check below accepts either no pixel array or -1 in cell 0 as the unpainted
            // state, so the painted value must differ from -1.
            Assert.NotEqual(-1, painted);

            main.Undo();
            Assert.True(Tex().texturePixels == null || Tex().texturePixels[0] == -1);
            main.Redo();
            Assert.Equal(painted, Tex().texturePixels[0]);
        }

        [Fact]
        public void NumberRowsRefuseTextAndALayerEditReordersTheObjectsAtOnce()
        {
            // rect keeps its default layer, which the first sibling check shows sorts below
            // circle's 50; typing 70 must reorder the views at once, with no step.
            var main = StartPastDoubleTapWindow();
            main.Document.nodes.Add(new NodeData { id = "rect", type = NodeType.Rect, layoutPosition = new Vector2(-500f, 0f), layoutWidthRatio = 200f, fontSize = 200 });
            main.Document.nodes.Add(new NodeData { id = "circle", type = NodeType.Circle, layoutPosition = new Vector2(500f, 0f), layoutWidthRatio = 200f, fontSize = 200, layer = 50 });
            NodegramStateManager.Instance.ChangeMode(AppMode.Layout);
            StandIn.Step(30);
            var objects = App.Get<Dictionary<string, LayoutObjectUI>>(main, "activeLayoutObjects");
            DoubleTap(objects["rect"]);

            // Non-numeric text in a number row must leave the stored width at 200.
            StandIn.Type(App.Get<InputField>(main, "rectWidthInputField"), "abc");
            Assert.Equal(200f, main.Document.nodes.Find(n => n.id == "rect").layoutWidthRatio);

            Assert.True(objects["rect"].transform.GetSiblingIndex() < objects["circle"].transform.GetSiblingIndex());
            StandIn.Type(App.Get<InputField>(main, "layerInputField"), "70");
            Assert.True(objects["rect"].transform.GetSiblingIndex() > objects["circle"].transform.GetSiblingIndex());
        }

        [Fact]
        public void ArrayValuesRowShowsAndReadsFractionsWithAPointUnderACommaCulture()
        {
            var main = StartPastDoubleTapWindow();
            // The values 1.5 and 2 check that the dialog writes fractions with a point and uses
            // the comma only between values, even while the active culture uses a comma as its
            // decimal separator.
            main.Document.nodes.Add(new NodeData { id = "array", type = NodeType.Array, position = new Vector2(0f, -300f), arrayInitValues = new[] { 1.5f, 2f } });
            App.Call(main, "RebuildUI");

            App.InCommaCulture(() =>
            {
                DoubleTap(Nodes(main)["array"]);
                var field = App.Get<InputField>(main, "arrayValuesInputField");
                Assert.Equal("1.5,2", field.text);
                StandIn.Type(field, "2.5,3");
                // Closing inside the comma culture applies the typed list, which is read back
                // afterwards as 2.5 and 3.
                TapField(main, "closeButton");
            });

            Assert.Equal(new[] { 2.5f, 3f }, main.Document.nodes.Find(n => n.id == "array").arrayInitValues);
        }

        [Fact]
        public void StopButtonTakesTheSettingColourWhenPlayStarts()
        {
            // No wait is needed here because nothing is tapped and playback is started directly.
            var main = App.Start();
            main.Document.nodes.Add(new NodeData { id = "setting", type = NodeType.Setting, stopButtonColorIndex = 23 });
            main.StartPlayback();
            StandIn.Step();
            var stop = App.Get<GameObject>(main, "stopButton");
            Assert.True(stop.activeInHierarchy);
            // Every Image below the stop button, but not the button's own Image, must carry
            // palette entry 23 taken from the Setting node.
            Assert.All(stop.GetComponentsInChildren<Image>().Where(i => i.gameObject != stop), i => Assert.Equal(NodeData.RGB8Colors[23], i.color));
        }
    }
}
