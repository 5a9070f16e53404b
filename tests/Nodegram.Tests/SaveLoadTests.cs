/*
 * Exercises saving, loading, importing, quitting and wire deletion by replaying pointer gestures
 * on the running app, then checks the document, the node and line views, PlayerPrefs and the
 * toast. Menu performs the press, drag and release on the MENU button; SaveAs and OpenImport build
 * on it, and In finds buttons inside dialogs by child path. An import does not finish within the
 * tap, so WaitFor steps frames until the document changes before AssertImported checks the
 * two-node graph from the Yaml text. The URL test serves that text from a local HttpListener, and
 * the file test points the picker at a temp file through an environment variable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Nodegram.Tests
{
    /// <summary>Save, load, import, quit and delete-connection dialogs, driven by the pointer.</summary>
    public class SaveLoadTests
    {
        /// <summary>
        /// Two nodes, a Const with value 7 and a Text, joined by one wire from the Const's output
        /// port 0 to the Text's input port 0; AssertImported checks exactly this shape.
        /// </summary>
        const string Yaml = "nodegram: 2\nnodes:\n  - {t: Const, cv: 7}\n  - {t: Text}\nconns:\n  - {o: 0, op: 0, i: 1, ip: 0}\n";

        /// <summary>The MENU gesture: press MENU, drag onto the item, release.</summary>
        static void Menu(NodegramMain main, Func<GesturePlayButton, Image> item)
        {
            // A frame step follows each phase, so the menu sees press, move and release in
            // separate frames, and releasing over the item chooses it.
            var menu = App.Get<GesturePlayButton>(main, "gestureMenuButton");
            StandIn.PointerDown(App.Center(menu.transform));
            StandIn.Step();
            StandIn.PointerMove(App.Center(item(menu).transform));
            StandIn.Step();
            StandIn.PointerUp();
            StandIn.Step();
        }

        /// <summary>
        /// Finds a dialog's child by transform path; a wrong path yields null, and that null is
        /// what the following tap receives.
        /// </summary>
        static GameObject In(NodegramMain main, string dialog, string path) => App.Get<GameObject>(main, dialog).transform.Find(path)?.gameObject;

        static void SaveAs(NodegramMain main, string name)
        {
            Menu(main, m => m.saveButton);
            StandIn.Type(App.Get<InputField>(main, "saveNameInput"), name);
            App.Tap(In(main, "saveDialog", "Panel/SAVEBtn"));
        }

        static void OpenImport(NodegramMain main)
        {
            Menu(main, m => m.loadButton);
            App.Tap(In(main, "loadDialog", "Panel/ActionButtons/ImportBtn"));
        }

        /// <summary>Steps frames, up to about three seconds, until the download has been taken in.</summary>
        static void WaitFor(Func<bool> done)
        {
            // 300 rounds of 10 ms give about three seconds; the loop ends early once done is true
            // and never fails by itself, so a timeout is reported by the assertions that follow.
            for (int i = 0; i < 300 && !done(); i++) { Thread.Sleep(10); StandIn.Step(); }
        }

        static void AssertImported(NodegramMain main)
        {
            // The example graph has four nodes, so a count of 2 means the imported document has
            // replaced it.
            WaitFor(() => main.Document.nodes.Count == 2);
            Assert.Equal(new[] { NodeType.Const, NodeType.Text }, main.Document.nodes.Select(n => n.type));
            Assert.Equal(7f, main.Document.nodes[0].constValue);
            Assert.Single(main.Document.connections);
        }

        [Fact]
        public void SavedGraphComesBackThroughLoad()
        {
            var main = App.Start();
            SaveAs(main, "demo");
            // A successful save closes the dialog, and the node added after saving must be gone
            // once the slot is loaded.
            Assert.False(App.Get<GameObject>(main, "saveDialog").activeSelf);
            main.Document.nodes.Add(new NodeData { id = "extra", type = NodeType.Const });
            main.RebuildUI();

            Menu(main, m => m.loadButton);
            // Save slots are listed as children named Item_ followed by the slot name.
            App.Tap(App.Get<Transform>(main, "loadListContent").Find("Item_demo").gameObject);
            App.Tap(In(main, "loadDialog", "Panel/ActionButtons/LoadBtn"));

            Assert.Equal(new[] { "const_1", "const_2", "plus_1", "print_1" }, main.Document.nodes.Select(n => n.id));
            Assert.Equal(4, App.Get<Dictionary<string, NodeUI>>(main, "activeNodes").Count);
        }

        [Fact]
        public void SlotOutlivesARestartAndTwoYesDeleteIt()
        {
            SaveAs(App.Start(), "demo");
            // keepPrefs carries PlayerPrefs into the new start, so the slot saved by the first
            // instance must still be listed.
            var main = App.Start(keepPrefs: true);
            Menu(main, m => m.loadButton);
            var list = App.Get<Transform>(main, "loadListContent");
            App.Tap(list.Find("Item_demo").gameObject);

            App.Tap(In(main, "loadDialog", "Panel/ActionButtons/DeleteBtn"));
            // Delete asks twice: after the first Yes the item is still listed, and only the second
            // Yes removes both the item and its PlayerPrefs key, which is the slot name prefixed
            // with NodegramSave_.
            App.Tap(In(main, "loadDialog", "Panel/DeleteConfirm/YesBtn"));
            Assert.NotNull(list.Find("Item_demo"));
            App.Tap(In(main, "loadDialog", "Panel/DeleteConfirm/YesBtn"));

            Assert.Null(list.Find("Item_demo"));
            Assert.False(PlayerPrefs.HasKey("NodegramSave_demo"));
        }

        [Fact]
        public void EmptyNameSavesNothing()
        {
            var main = App.Start();
            // An empty name must create no slot and leave the save dialog open.
            SaveAs(main, "");
            Assert.Empty((List<string>)App.Call(main, "GetSaveSlots"));
            Assert.True(App.Get<GameObject>(main, "saveDialog").activeSelf);
        }

        [Fact]
        public void ImportFromAUrlLoadsTheYamlNodes()
        {
            // Binding port 0 lets the OS choose a free loopback port, and the probe is stopped at
            // once so HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using var server = new HttpListener();
            server.Prefixes.Add($"http://127.0.0.1:{port}/");
            server.Start();
            // Answers the single request the import makes by writing the Yaml text as UTF-8 and
            // closing the response; any path under the prefix gets the same reply.
            server.BeginGetContext(result =>
            {
                var context = server.EndGetContext(result);
                context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(Yaml));
                context.Response.Close();
            }, null);

            var main = App.Start();
            OpenImport(main);
            StandIn.Type(App.Get<InputField>(main, "importUrlInput"), $"http://127.0.0.1:{port}/game.nodegram");
            App.Tap(In(main, "importUrlDialog", "Panel/OK"));

            AssertImported(main);
        }

        [Fact]
        public void ImportFromAFileGoesThroughThePicker()
        {
            string path = Path.Combine(Path.GetTempPath(), "nodegram-import-test.nodegram");
            File.WriteAllText(path, Yaml);
            // The test expects the file picker to return the path held in NODEGRAM_PICK_FILE, and
            // the finally clears the variable so later tests do not see it.
            Environment.SetEnvironmentVariable("NODEGRAM_PICK_FILE", path);
            try
            {
                var main = App.Start();
                // Saving as gamma first gives the document a name, so the unnamed state after the
                // import becomes visible in the save dialog.
                SaveAs(main, "gamma");
                OpenImport(main);
                App.Tap(In(main, "importUrlDialog", "Panel/File"));
                AssertImported(main);
                // The import closes the URL dialog but leaves the load dialog open, which is why
                // CloseBtn is tapped before the menu is used again.
                Assert.False(App.Get<GameObject>(main, "importUrlDialog").activeSelf);
                // The import starts unnamed, so auto-save does not write it over "gamma".
                App.Tap(In(main, "loadDialog", "Panel/CloseBtn"));
                Menu(main, m => m.saveButton);
                Assert.Equal("untitled", App.Get<InputField>(main, "saveNameInput").text);
            }
            finally { Environment.SetEnvironmentVariable("NODEGRAM_PICK_FILE", null); }
        }

        [Fact]
        public void ABadUrlLeavesTheDocumentAndSaysSo()
        {
            var main = App.Start();
            // Kept so Assert.Same can show that a failed import does not replace the document
            // object.
            var before = main.Document;
            OpenImport(main);
            StandIn.Type(App.Get<InputField>(main, "importUrlInput"), "http://127.0.0.1:1/missing.nodegram");
            App.Tap(In(main, "importUrlDialog", "Panel/OK"));

            var toast = App.Get<GameObject>(main, "toastOverlay");
            // The toast appears once the failed request has been handled, and WaitFor allows about
            // three seconds for that.
            WaitFor(() => toast.activeSelf);
            Assert.StartsWith("読み込みに失敗しました", App.Get<Text>(main, "toastText").text);
            Assert.Same(before, main.Document);
            Assert.Equal(4, main.Document.nodes.Count);
        }

        [Fact]
        public void LongPressOnAWiredInputPortThenYesRemovesTheWire()
        {
            var main = App.Start();
            StandIn.Step();
            // Single fails unless exactly one input port 0 belongs to print_1, the end of the wire
            // from plus_1.
            var port = UnityEngine.Object.FindObjectsByType<PortUI>().Single(p => p.isInput && p.nodeId == "print_1" && p.portIndex == 0);
            // A long press on a wired input port opens the delete-connection dialog, and YES
            // removes that wire and closes the dialog, so the example's three lines drop to two.
            App.LongPress(App.Center(port.transform));
            App.Tap(In(main, "deleteConnectionDialog", "Panel/YESBtn"));

            Assert.DoesNotContain(main.Document.connections, c => c.inputNodeId == "print_1");
            Assert.Equal(2, App.Get<List<ConnectionLineUI>>(main, "activeLines").Count);
            Assert.False(App.Get<GameObject>(main, "deleteConnectionDialog").activeSelf);
        }

        /// <summary>Also slip 7.3: the red line must know it is a parent line and its child.</summary>
        [Theory]
        [InlineData(NodeType.Const)]
        [InlineData(NodeType.Texture)]   // a Texture's links are its textureParentIds
        public void LongPressOnAParentLineThenYesUnlinksTheChild(NodeType type)
        {
            var main = App.Start();
            // The child sits below the example nodes and names const_1 as its parent, which draws
            // a parent-child line rather than an ordinary connection.
            var child = new NodeData { id = "child", type = type, position = new Vector2(-140f, -350f) };
            if (type == NodeType.Texture) child.textureParentIds.Add("const_1"); else child.parentNodeId = "const_1";
            main.Document.nodes.Add(child);
            main.RebuildUI();
            // Exactly one parent-child line must exist before the long press.
            var line = App.Get<List<ConnectionLineUI>>(main, "activeLines").Single(l => l.isParentChildLine);
            // A fifth of the way from the child's port, in the gap between the two nodes.
            App.LongPress(line.transform.TransformPoint(Vector2.Lerp(line.StartPoint, line.EndPoint, 0.2f)));
            App.Tap(In(main, "deleteConnectionDialog", "Panel/YESBtn"));

            // After YES both link forms are empty, whichever type was tested, no parent-child line
            // remains, and the example's three ordinary wires are untouched.
            Assert.Equal("", child.parentNodeId);
            Assert.Empty(child.textureParentIds);
            Assert.DoesNotContain(App.Get<List<ConnectionLineUI>>(main, "activeLines"), l => l.isParentChildLine);
            Assert.Equal(3, main.Document.connections.Count);
        }

        [Fact]
        public void RefreshFromMenuRebuildsTheView()
        {
            var main = App.Start();
            main.Document.nodes.Add(new NodeData { id = "extra", type = NodeType.Const });
            // A node added straight to the document has no view until the menu's refresh rebuilds
            // the views.
            Menu(main, m => m.refreshButton);
            Assert.True(App.Get<Dictionary<string, NodeUI>>(main, "activeNodes").ContainsKey("extra"));
        }

        [Fact]
        public void QuitThenYesEndsThePlayer()
        {
            var main = App.Start();
            Menu(main, m => m.quitButton);
            App.Tap(In(main, "quitDialog", "Panel/YESBtn"));
            // Choosing YES in the quit dialog is read back as a quit request through
            // StandIn.QuitRequested.
            Assert.True(StandIn.QuitRequested);
        }
    }
}
