using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace Nodegram.Tests
{
    /// <summary>The NodegramMain members that the engine and the play objects call, run in Play.</summary>
    public class PlayTests
    {
        /// <summary>
        /// Set by StartEmpty at the start of each test; Add, Show and Link all write into its
        /// document.
        /// </summary>
        static NodegramMain main;

        static NodeData Add(NodeType t, float x = 0f, float y = 0f)
        {
            // Every node gets the same width ratio and font size of 100, so each test sets only
            // type and position; ids come from the node count, so nodes must only be appended.
            var n = new NodeData { id = "n" + main.Document.nodes.Count, type = t, layoutPosition = new Vector2(x, y), layoutWidthRatio = 100f, fontSize = 100 };
            main.Document.nodes.Add(n);
            return n;
        }

        static NodeData Show(NodeData from, int port = 0)
        {
            // The node count sets each Text 100 higher than the one before, so the displays don't
            // overlap; the Text's input port 0 receives the chosen output port.
            var text = Add(NodeType.Text, -300f, 200f + 100f * main.Document.nodes.Count);
            main.Document.connections.Add(new ConnectionData { outputNodeId = from.id, outputPortIndex = port, inputNodeId = text.id });
            return text;
        }

        static void Link(NodeData from, NodeData to, int port = 0)
        {
            main.Document.connections.Add(new ConnectionData { outputNodeId = from.id, inputNodeId = to.id, inputPortIndex = port });
        }

        /// <summary>Starts the app on an empty document to be filled; Play() then taps the play button.</summary>
        static void StartEmpty()
        {
            main = App.Start();
            main.Document.nodes.Clear();
            main.Document.connections.Clear();
        }

        static void Play(int frames)
        {
            // Play starts only through the UI tap; the assert stops the test early if the tap
            // missed the button.
            App.Tap(App.Get<GameObject>(main, "playButton"));
            Assert.Equal(AppMode.Play, NodegramStateManager.Instance.CurrentMode);
            StandIn.Step(frames);
        }

        /// <summary>
        /// Throws if play created no object for the node.
        /// </summary>
        static LayoutObjectUI PlayObject(NodeData n) => App.Get<Dictionary<string, LayoutObjectUI>>(main, "activePlayObjects")[n.id];

        /// <summary>
        /// Parses with the current culture; every call here is made outside InCommaCulture.
        /// </summary>
        static float Shown(NodeData text) => float.Parse(PlayObject(text).displayText.text);

        [Fact]
        public void GetPosAndGetRotShowTheirTargetRect()
        {
            StartEmpty();
            var rect = Add(NodeType.Rect, 120f, -80f);
            rect.layoutRotation = 30f;
            var c = Add(NodeType.Const);
            c.constValue = 50f;
            Link(c, rect);   // relative coordMode: x = 120 + 50
            var absolute = Add(NodeType.GetPos);
            absolute.getTargetNodeId = rect.id;
            var relative = Add(NodeType.GetPos);
            relative.getTargetNodeId = rect.id;
            relative.getCoordMode = 1;
            var rot = Add(NodeType.GetRot);
            rot.getTargetNodeId = rect.id;
            // Port 0 of GetPos gives x and port 1 gives y; the relative mode gives the offset from
            // the layout position, 170 - 120 = 50.
            var (absX, absY, relX, rotShown) = (Show(absolute), Show(absolute, 1), Show(relative), Show(rot));

            Play(5);

            Assert.Equal(170f, Shown(absX), 2);
            Assert.Equal(-80f, Shown(absY), 2);
            Assert.Equal(50f, Shown(relX), 2);
            Assert.Equal(30f, Shown(rotShown), 2);
        }

        [Fact]
        public void VelocityReadsTheSpeedOfAMovingRect()
        {
            StartEmpty();
            var rect = Add(NodeType.Rect, 100f, 0f);
            var one = Add(NodeType.Const);
            one.constValue = 1f;
            var counter = Add(NodeType.Counter);
            Link(one, counter);
            Link(counter, rect);   // one unit right per play tick
            var velocity = Add(NodeType.Velocity);
            // Velocity finds its target through parentNodeId, not through a connection.
            velocity.parentNodeId = rect.id;
            var shown = Show(velocity);

            Play(10);

            Assert.Equal(60f, Shown(shown), 1);   // 1 unit per tick at 60 ticks a second
        }

        [Theory]
        [InlineData(60, 60f)]
        [InlineData(30, 30f)]
        public void PlayRunsTheGraphAtTheSettingFps(int fps, float ticks)
        {
            StartEmpty();
            // The Setting node sets the tick rate; the counter adds 1 per tick, so it counts
            // ticks.
            Add(NodeType.Setting).settingFps = fps;
            var one = Add(NodeType.Const);
            one.constValue = 1f;
            var counter = Add(NodeType.Counter);
            Link(one, counter);
            var shown = Show(counter);

            Play(60);   // one second of 1/60 s frames, after the frame that starts play and runs a tick

            // At 60 fps, 60 frames give 60 ticks plus the one in the starting frame, 61; at 30 fps
            // a tick every second frame gives 31.
            Assert.Equal(ticks + 1f, Shown(shown));
        }

        [Fact]
        public void AValueMovesAKinematicRectFromItsStartPosition()
        {
            StartEmpty();
            var rect = Add(NodeType.Rect, 100f, 50f);
            rect.rigidbodyMode = 3;   // KINEMATIC, relative coordMode
            var c = Add(NodeType.Const);
            c.constValue = 100f;
            Link(c, rect);

            Play(10);

            Vector2 at = PlayObject(rect).GetComponent<RectTransform>().anchoredPosition;
            // The value 100 is added to the start x, 100 + 100 = 200, while y stays at 50 because
            // port 1 is unwired.
            Assert.Equal(200f, at.x, 2);
            Assert.Equal(50f, at.y, 2);
        }

        [Fact]
        public void FractionalValuesMoveARectUnderACommaCulture()
        {
            StartEmpty();
            var rect = Add(NodeType.Rect, 100f, 50f);
            var (x, y) = (Add(NodeType.Const), Add(NodeType.Const));
            (x.constValue, y.constValue) = (1.5f, 2.5f);
            Link(x, rect);
            Link(y, rect, 1);

            // Only play runs under the comma culture; the asserts expect 100 + 1.5 and 50 + 2.5
            // exactly, so fractions must not be lost or misread there.
            App.InCommaCulture(() => Play(10));

            Assert.Equal(new Vector2(101.5f, 52.5f), PlayObject(rect).GetComponent<RectTransform>().anchoredPosition);
        }

        [Fact]
        public void RectHitByItsDestroyedByTagBreaksCountsAndShowsAnEffect()
        {
            StartEmpty();
            var wall = Add(NodeType.Rect, 200f, 0f);
            wall.objectTag = "wall";
            wall.destroyedByTag = "ball";
            var ball = Add(NodeType.Rect, 240f, 0f);
            ball.objectTag = "ball";
            ball.destroyedByTag = "enemy";   // the wall it overlaps is not an enemy
            var onBreak = Add(NodeType.OnBreak);
            onBreak.breakTargetTag = "wall";
            onBreak.breakEffectType = 1;
            var counter = Add(NodeType.Counter);
            Link(onBreak, counter);   // the break signal lasts one tick: the counter keeps it
            var shown = Show(counter);

            Play(3);

            var objects = App.Get<Dictionary<string, LayoutObjectUI>>(main, "activePlayObjects");
            // Compared with ==, because Unity's Object overloads equality so that a destroyed
            // object equals null even though the reference is still set.
            Assert.True(objects[wall.id] == null);
            Assert.True(objects[ball.id] != null);
            Assert.Equal(1f, Shown(shown));
            var effect = Object.FindAnyObjectByType<BreakEffectUI>();
            Assert.True(effect != null);
            // The effect is 100 by 100 and centred on the wall's x of 200 in the play container's
            // space.
            Assert.Equal(new Vector2(100f, 100f), effect.GetComponent<RectTransform>().sizeDelta);
            Assert.Equal(200f, main.PlayObjectContainer.InverseTransformPoint(effect.transform.position).x, 2);
            StandIn.Step(30);   // the particle burst lasts 0.4 s
            Assert.True(Object.FindAnyObjectByType<BreakEffectUI>() == null);
        }

        [Fact]
        public void AWiredTextureShowsOnItsParentOnlyWhileItsInputIsNonZero()
        {
            StartEmpty();
            var rect = Add(NodeType.Rect);
            var texture = Add(NodeType.Texture);
            texture.parentNodeId = rect.id;
            texture.texturePixels = new int[256];
            var visible = Add(NodeType.Const);
            // The Const keeps constValue at 0 until the test sets it, so the texture starts
            // hidden.
            Link(visible, texture);

            Play(2);
            var shape = PlayObject(rect).shapeImage;
            Assert.True(shape.sprite == null);   // a plain Rect has no sprite
            visible.constValue = 1f;
            StandIn.Step(2);
            // Two frames let play pick up the new value; the shown sprite must be the same object
            // GetOrBuildTextureSprite returns for these pixels.
            Assert.True(shape.sprite == main.GetOrBuildTextureSprite(texture.id, texture.texturePixels));
        }

        [Fact]
        public void DraggingALayoutObjectKeepsRotateObjectsInFront()
        {
            StartEmpty();
            var rotate = Add(NodeType.Rotate, 300f, 0f);
            var rect = Add(NodeType.Rect, -300f, 0f);
            rect.layer = 99;   // sorted above the Rotate object by layer
            NodegramStateManager.Instance.ChangeMode(AppMode.Layout);
            var objects = App.Get<Dictionary<string, LayoutObjectUI>>(main, "activeLayoutObjects");
            // In Layout mode the rect sits right after the Rotate object among the siblings,
            // because of its higher layer.
            Assert.Equal(1, objects[rect.id].transform.GetSiblingIndex() - objects[rotate.id].transform.GetSiblingIndex());

            Vector2 at = App.Center(objects[rect.id]);
            StandIn.PointerDown(at);
            StandIn.Step();
            StandIn.PointerMove(at + new Vector2(60f, 0f));
            StandIn.Step();

            // While the pointer is still down and the drag is under way, the Rotate object must
            // stay in front of the dragged rect.
            Assert.True(objects[rotate.id].transform.GetSiblingIndex() > objects[rect.id].transform.GetSiblingIndex());
            // Releasing the pointer ends the drag before the test finishes.
            StandIn.PointerUp();
            StandIn.Step();
        }
    }
}
