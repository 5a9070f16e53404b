/*
 * Evaluates a node graph once per call to Execute by pulling values backwards from the nodes that
 * print, rotate, shoot or play sound to the nodes that feed them. Execute clears the per-pass
 * cache and walks the document's nodes. For each output-type node it calls GetInputValue, which
 * follows connections into GetOutputValue. GetOutputValue computes every output port of a node,
 * recursing into that node's own inputs, and caches the array for the rest of the pass. Stateful
 * nodes keep their state in node fields across passes, and Velocity keeps position history in this
 * engine. Live input is read from Unity's Input, the Input System gamepad and
 * NodegramMain.Instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Nodegram
{
    /// <summary>
    /// Calculation engine. Evaluates the node graph top-down (depth-first search from output to input).
    /// </summary>
    public class NodegramEngine
    {
        /// <summary>
        /// Graph being evaluated; Execute reads and writes node fields on it directly (rotateAngle,
        /// buttonValue, counter and trigger state).
        /// </summary>
        private NodegramDocument document;
        /// <summary>
        /// Per-pass results keyed by node id, one float per output port; it is emptied at the start
        /// of every Execute, so each node is computed once per pass and live input is re-read on
        /// the next pass.
        /// </summary>
        private Dictionary<string, float[]> nodeOutputsCache = new Dictionary<string, float[]>();
        /// <summary>
        /// Ids of nodes whose evaluation is still on the recursion stack; finding an id here again
        /// means the graph loops back on itself.
        /// </summary>
        private HashSet<string> evaluatingNodes = new HashSet<string>();
        /// <summary>
        /// Recent positions per Velocity node id; unlike the output cache this survives across
        /// Execute calls and is only emptied by ClearVelocityCache.
        /// </summary>
        private Dictionary<string, List<Vector2>> velHistory = new Dictionary<string, List<Vector2>>();

        public NodegramEngine(NodegramDocument doc)
        {
            document = doc;
        }

        /// <summary>
        /// Number of input ports per node type; unknown types get 0. Plus reports 1 port, but
        /// GetInputValue sums every connection into that port.
        /// </summary>
        public static int GetInputPortCount(NodeType type)
        {
            return type switch
            {
                NodeType.Const    => 0,
                NodeType.Plus     => 1,
                NodeType.Minus    => 2,
                NodeType.Mult     => 2,
                NodeType.Dev      => 2,
                NodeType.Text     => 2,
                NodeType.Rect     => 3,
                NodeType.Circle   => 3,
                NodeType.Stick    => 1,
                NodeType.Root     => 1,
                NodeType.Button   => 1,
                NodeType.Trigger  => 1,
                NodeType.Counter  => 1,
                NodeType.Compare  => 2,
                NodeType.Not      => 1,
                NodeType.Arctan   => 2,
                NodeType.AngleToPos => 1,
                NodeType.Random   => 1,
                NodeType.Int      => 1,
                NodeType.Contact  => 0,
                NodeType.Rotate   => 1,
                NodeType.Bg       => 0,
                NodeType.Setting  => 0,
                NodeType.Shot     => 1,
                NodeType.Sound    => 2,
                NodeType.Var      => 2,
                NodeType.Array    => 3,
                NodeType.GetPos   => 0,
                NodeType.GetRot   => 0,
                NodeType.Keyboard => 0,
                NodeType.Character => 3,
                NodeType.Texture    => 1,
                NodeType.OnBreak    => 0,
                NodeType.Screen     => 3,
                NodeType.Velocity   => 0,
                NodeType.Touch      => 0,
                _                 => 0,
            };
        }

        /// <summary>
        /// Number of output ports per node type; GetOutputValue sizes its results array from this,
        /// so a type mapped to 0 yields 0 on any port it is asked for.
        /// </summary>
        public static int GetOutputPortCount(NodeType type)
        {
            return type switch
            {
                NodeType.Const    => 1,
                NodeType.Plus     => 1,
                NodeType.Minus    => 1,
                NodeType.Mult     => 1,
                NodeType.Dev      => 1,
                NodeType.Text     => 0,
                NodeType.Rect     => 0,
                NodeType.Circle   => 0,
                NodeType.Stick    => 2,
                NodeType.Root     => 1,
                NodeType.Button   => 1,
                NodeType.Trigger  => 1,
                NodeType.Counter  => 1,
                NodeType.Compare  => 1,
                NodeType.Not      => 1,
                NodeType.Arctan   => 1,
                NodeType.AngleToPos => 2,
                NodeType.Random   => 1,
                NodeType.Int      => 1,
                NodeType.Contact  => 1,
                NodeType.Rotate   => 0,
                NodeType.Bg       => 0,
                NodeType.Setting  => 0,
                NodeType.Shot     => 0,
                NodeType.Sound    => 0,
                NodeType.Var      => 1,
                NodeType.Array    => 1,
                NodeType.GetPos   => 2,
                NodeType.GetRot   => 1,
                NodeType.Keyboard => 1,
                NodeType.Character => 0,
                NodeType.Texture    => 0,
                NodeType.OnBreak    => 1,
                NodeType.Screen     => 2,
                NodeType.Velocity   => 2,
                NodeType.Touch      => 3,
                _                 => 0,
            };
        }

        /// <summary>
        /// Must run before a pass so stale values from the previous frame aren't served from the
        /// cache.
        /// </summary>
        public void ResetCache()
        {
            nodeOutputsCache.Clear();
            evaluatingNodes.Clear();
        }

        /// <summary>
        /// Drops all Velocity histories, so the next evaluation of each Velocity node starts over
        /// and outputs zero.
        /// </summary>
        public void ClearVelocityCache()
        {
            velHistory.Clear();
        }

        /// <summary>
        /// Uses the first Setting node in the list; 30 is returned only when that node's settingFps
        /// is exactly 30, and any other value or a missing Setting node gives 60.
        /// </summary>
        private int GetSettingFps()
        {
            var setting = document.nodes.Find(n => n.type == NodeType.Setting);
            if (setting == null || setting.settingFps != 30)
            {
                return 60;
            }
            return 30;
        }

        /// <summary>
        /// Main executing method. Evaluates the terminal nodes of the graph top-down.
        /// </summary>
        public void Execute(Action<string, string> onPrintValue)
        {
            // Execute calls this first, so a cycle left over from an interrupted pass can't block
            // nodes now.
            ResetCache();

            // Evaluate terminal graph outputs (Text, Rect, Circle, Character, Rotate, Shot, Sound)
            foreach (var node in document.nodes)
            {
                // Nodes are visited in list order; a stateful node already reached through an
                // earlier node in the same pass is served from the cache rather than advanced
                // again. Trigger, Counter, Var and Array nodes are also evaluated at the end of
                // the chain, so their state moves forward even when nothing consumes them.
                if (node.type == NodeType.Text)
                {
                    // With nothing wired to port 0 the node's own text is printed; otherwise the
                    // wired value is printed as a number.
                    bool hasInput = document.connections.Find(c => c.inputNodeId == node.id && c.inputPortIndex == 0) != null;
                    if (!hasInput)
                    {
                        onPrintValue?.Invoke(node.id, node.textValue);
                    }
                    else
                    {
                        // Formatting here uses the current culture, while Rect, Circle and
                        // Character below format with the invariant culture.
                        float val = GetInputValue(node.id, 0);
                        onPrintValue?.Invoke(node.id, val.ToString("0.#####"));
                    }
                }
                else if (node.type == NodeType.Rect || node.type == NodeType.Circle)
                {
                    // Unconnected coordinates stay empty, so x = 3.5 with y unwired prints "3.5,".
                    string xText = "";
                    string yText = "";

                    bool c0 = document.connections.Exists(c => c.inputNodeId == node.id && c.inputPortIndex == 0);
                    bool c1 = document.connections.Exists(c => c.inputNodeId == node.id && c.inputPortIndex == 1);

                    // The "0.#####" format keeps up to five decimals and drops trailing zeros:
                    // 2.50 prints "2.5", 1/3 prints "0.33333".
                    if (c0) xText = GetInputValue(node.id, 0).ToString("0.#####", CultureInfo.InvariantCulture);
                    if (c1) yText = GetInputValue(node.id, 1).ToString("0.#####", CultureInfo.InvariantCulture);

                    onPrintValue?.Invoke(node.id, $"{xText},{yText}");
                }
                else if (node.type == NodeType.Character)
                {
                    // All three inputs are read even if unwired, each unwired input reading 0, so
                    // moving right without jumping prints "1,0,0".
                    float moveX = GetInputValue(node.id, 0);
                    float moveY = GetInputValue(node.id, 1);
                    float jump = GetInputValue(node.id, 2);

                    onPrintValue?.Invoke(node.id, FormattableString.Invariant($"{moveX:0.#####},{moveY:0.#####},{jump:0.#####}"));
                }
                else if (node.type == NodeType.Rotate)
                {
                    bool connected = document.connections.Exists(c => c.inputNodeId == node.id && c.inputPortIndex == 0);
                    // An unwired Rotate keeps the rotation set in the layout; a wired one
                    // overrides it each pass.
                    node.rotateAngle = connected ? GetInputValue(node.id, 0) : node.layoutRotation;
                }
                else if (node.type == NodeType.Shot)
                {
                    // Shot and Sound produce no text; their inputs are pulled only so that the
                    // upstream nodes are computed and their state advances this pass. The returned
                    // values are discarded here.
                    bool connected = document.connections.Exists(c => c.inputNodeId == node.id && c.inputPortIndex == 0);
                    if (connected)
                    {
                        GetInputValue(node.id, 0);
                    }
                }
                else if (node.type == NodeType.Sound)
                {
                    bool connected0 = document.connections.Exists(c => c.inputNodeId == node.id && c.inputPortIndex == 0);
                    if (connected0)
                    {
                        GetInputValue(node.id, 0);
                    }

                    bool connected1 = document.connections.Exists(c => c.inputNodeId == node.id && c.inputPortIndex == 1);
                    if (connected1)
                    {
                        GetInputValue(node.id, 1);
                    }
                }
                else if (node.type == NodeType.Trigger || node.type == NodeType.Counter || node.type == NodeType.Var || node.type == NodeType.Array)
                {
                    // Evaluate internal state at least once per execution even if terminal
                    GetOutputValue(node.id, 0);
                }
            }

            // Pulse-reset Button manual push switches for momentary evaluation
            foreach (var n in document.nodes)
            {
                // Output type 0 buttons act as momentary pushes: a value of 1 set by the UI lasts
                // for exactly one pass and is then returned to 0. Other output types keep their
                // value.
                if (n.type == NodeType.Button && n.buttonOutputType == 0)
                {
                    if (n.buttonValue == 1f)
                    {
                        n.buttonValue = 0f;
                    }
                }
            }
        }

        /// <summary>
        /// Retrieves input port values (checks connections or node defaults).
        /// </summary>
        public float GetInputValue(string nodeId, int portIndex)
        {
            // Each call searches the node and connection lists, so cost grows with graph size on
            // every port read.
            var node = document.nodes.Find(n => n.id == nodeId);
            if (node != null && node.type == NodeType.Plus)
            {
                // Plus is the only type that accepts several wires on one port; values from all of
                // them are added, and with no wires the sum is 0.
                var incomings = document.connections.FindAll(c => c.inputNodeId == nodeId && c.inputPortIndex == portIndex);
                float sum = 0f;
                foreach (var conn in incomings)
                {
                    sum += GetOutputValue(conn.outputNodeId, conn.outputPortIndex);
                }
                return sum;
            }

            // For every other type only the first matching connection is used; any further wires
            // into the same port are ignored.
            var incoming = document.connections.Find(c => c.inputNodeId == nodeId && c.inputPortIndex == portIndex);
            if (incoming == null)
            {
                return 0f; // Unconnected default
            }
            return GetOutputValue(incoming.outputNodeId, incoming.outputPortIndex);
        }

        /// <summary>
        /// Evaluates and caches the calculation results for a node (DFS recursive depth-first search).
        /// </summary>
        public float GetOutputValue(string nodeId, int portIndex)
        {
            // A node reached again while its own evaluation is still running breaks the loop by
            // giving 0 to the inner caller. The outer evaluation then finishes with that 0 built
            // in.
            if (evaluatingNodes.Contains(nodeId))
            {
                Debug.LogWarning($"Circular dependency detected at node {nodeId}. Returning 0.");
                return 0f;
            }

            // A cached array is used only if it has the requested port; otherwise the node is
            // computed again.
            if (nodeOutputsCache.TryGetValue(nodeId, out float[] cached) && portIndex < cached.Length)
            {
                return cached[portIndex];
            }

            var node = document.nodes.Find(n => n.id == nodeId);
            if (node == null) return 0f;

            // Marked before any inputs are read, so the recursion below can detect a cycle back to
            // this node.
            evaluatingNodes.Add(nodeId);
            // New float arrays start at 0, so any port a case below doesn't set, such as Screen
            // without NodegramMain, reads 0.
            float[] results = new float[GetOutputPortCount(node.type)];

            try
            {
                switch (node.type)
                {
                    case NodeType.Const:
                        results[0] = node.constValue;
                        break;

                    case NodeType.Plus:
                        results[0] = GetInputValue(nodeId, 0);
                        break;

                    case NodeType.Minus:
                        results[0] = GetInputValue(nodeId, 0) - GetInputValue(nodeId, 1);
                        break;

                    case NodeType.Mult:
                        results[0] = GetInputValue(nodeId, 0) * GetInputValue(nodeId, 1);
                        break;

                    case NodeType.Dev:
                        float num = GetInputValue(nodeId, 0);
                        float den = GetInputValue(nodeId, 1);
                        // Approximately treats denominators within a tiny tolerance of zero as
                        // zero: 5 / 0 gives 0 rather than infinity.
                        if (Mathf.Approximately(den, 0f))
                        {
                            results[0] = 0f; // Division by zero avoidance
                        }
                        else
                        {
                            results[0] = num / den;
                        }
                        break;

                    case NodeType.Stick:
                        // Priority per axis is stick values from the node, then keys, then
                        // gamepad; a later source only replaces an axis when it is non-zero.
                        float joyX = node.stickX;
                        float joyY = node.stickY;

                        float keyX = 0f;
                        float keyY = 0f;

                        // Keyboard Key Simulation Mode
                        if (node.stickKeyMode == 1) // A/D/S/W
                        {
                            // Opposite keys cancel: holding A and D gives keyX 0, so the stored
                            // stick X is kept.
                            if (Input.GetKey(KeyCode.A)) keyX -= 1f;
                            if (Input.GetKey(KeyCode.D)) keyX += 1f;
                            if (Input.GetKey(KeyCode.S)) keyY -= 1f;
                            if (Input.GetKey(KeyCode.W)) keyY += 1f;
                        }
                        else if (node.stickKeyMode == 2) // J/L/K/I
                        {
                            if (Input.GetKey(KeyCode.J)) keyX -= 1f;
                            if (Input.GetKey(KeyCode.L)) keyX += 1f;
                            if (Input.GetKey(KeyCode.K)) keyY -= 1f;
                            if (Input.GetKey(KeyCode.I)) keyY += 1f;
                        }
                        else if (node.stickKeyMode == 3) // Arrow Keys
                        {
                            if (Input.GetKey(KeyCode.LeftArrow))  keyX -= 1f;
                            if (Input.GetKey(KeyCode.RightArrow)) keyX += 1f;
                            if (Input.GetKey(KeyCode.DownArrow))  keyY -= 1f;
                            if (Input.GetKey(KeyCode.UpArrow))    keyY += 1f;
                        }
                        else if (node.stickKeyMode == 4) // 4/6/2/8
                        {
                            if (Input.GetKey(KeyCode.Keypad4)) keyX -= 1f;
                            if (Input.GetKey(KeyCode.Keypad6)) keyX += 1f;
                            if (Input.GetKey(KeyCode.Keypad2)) keyY -= 1f;
                            if (Input.GetKey(KeyCode.Keypad8)) keyY += 1f;
                        }

                        if (keyX != 0f) joyX = keyX;
                        if (keyY != 0f) joyY = keyY;

                        // Gamepad / D-Pad Simulation Mode
                        float padX = 0f;
                        float padY = 0f;

                        // Mode 1 reads the legacy Horizontal and Vertical axes through
                        // GetAxisSafe, so an axis that isn't configured reads 0 instead of
                        // throwing.
                        if (node.stickCntlMode == 1) // Horizontal/Vertical
                        {
                            padX = GetAxisSafe("Horizontal");
                            padY = GetAxisSafe("Vertical");
                        }
                        else if (node.stickCntlMode == 2) // Right stick
                        {
                            // The Input System gamepad is tried first; if no gamepad is present or
                            // the stick rests at zero, two sets of legacy axis names are tried in
                            // turn for each axis.
                            var gamepad = UnityEngine.InputSystem.Gamepad.current;
                            if (gamepad != null)
                            {
                                var rightStick = gamepad.rightStick.ReadValue();
                                padX = rightStick.x;
                                padY = rightStick.y;
                            }
                            if (padX == 0f && padY == 0f)
                            {
                                padX = GetAxisSafe("RightStickX") != 0f ? GetAxisSafe("RightStickX") : GetAxisSafe("Gamepad_Right_X");
                                padY = GetAxisSafe("RightStickY") != 0f ? GetAxisSafe("RightStickY") : GetAxisSafe("Gamepad_Right_Y");
                            }
                        }
                        else if (node.stickCntlMode == 3) // DPad
                        {
                            var gamepad = UnityEngine.InputSystem.Gamepad.current;
                            Vector2 dpad = gamepad != null ? gamepad.dpad.ReadValue() : Vector2.zero;
                            
                            // Each D-pad axis falls back in order: Input System D-pad, then the
                            // DPad_X/DPad_Y legacy axes, then arrow keys. If both arrows are held,
                            // left (or down) wins.
                            padX = dpad.x != 0f ? dpad.x : 
                                   (GetAxisSafe("DPad_X") != 0f ? GetAxisSafe("DPad_X") : 
                                   (Input.GetKey(KeyCode.LeftArrow) ? -1f : (Input.GetKey(KeyCode.RightArrow) ? 1f : 0f)));
                                   
                            padY = dpad.y != 0f ? dpad.y : 
                                   (GetAxisSafe("DPad_Y") != 0f ? GetAxisSafe("DPad_Y") : 
                                   (Input.GetKey(KeyCode.DownArrow) ? -1f : (Input.GetKey(KeyCode.UpArrow) ? 1f : 0f)));
                        }

                        if (padX != 0f) joyX = padX;
                        if (padY != 0f) joyY = padY;

                        // Digital signal mode
                        if (node.stickSignalMode == 1) // ±1 / 0
                        {
                            // With limiting on, only the larger axis survives, and ties keep X:
                            // joyX 0.6 with joyY -0.3 becomes 0.6 and 0.
                            if (node.stickLimitToOneAxis)
                            {
                                if (Mathf.Abs(joyX) >= Mathf.Abs(joyY))
                                {
                                    joyY = 0f;
                                }
                                else
                                {
                                    joyX = 0f;
                                }
                            }

                            // After the threshold each axis is exactly -1, 0 or 1: with thr 0.5,
                            // 0.6 becomes 1 and -0.3 becomes 0.
                            float thr = node.stickThreshold;
                            if (Mathf.Abs(joyX) >= thr)
                            {
                                joyX = Mathf.Sign(joyX);
                            }
                            else
                            {
                                joyX = 0f;
                            }

                            if (Mathf.Abs(joyY) >= thr)
                            {
                                joyY = Mathf.Sign(joyY);
                            }
                            else
                            {
                                joyY = 0f;
                            }
                        }

                        results[0] = joyX;
                        results[1] = joyY;
                        break;

                    case NodeType.Root:
                        float val = GetInputValue(nodeId, 0);
                        // Negative inputs give 0 rather than NaN: 9 gives 3, -4 gives 0.
                        results[0] = val >= 0f ? Mathf.Sqrt(val) : 0f;
                        break;

                    case NodeType.Button:
                        float btnOutput = node.buttonValue;
                        // A held joystick button forces 1 but never lowers a value of 1 that was
                        // set by the UI.
                        if (node.buttonCntlMode > 0)
                        {
                            KeyCode btnKey = GetGamepadButtonKeyCode(node.buttonCntlMode);
                            if (btnKey != KeyCode.None && Input.GetKey(btnKey))
                            {
                                btnOutput = 1f;
                            }
                        }
                        results[0] = btnOutput;
                        break;

                    case NodeType.OnBreak:
                        // Contact, OnBreak and Touch only echo values written into the node from
                        // elsewhere.
                        results[0] = node.breakSignalValue;
                        break;

                    case NodeType.Screen:
                        if (NodegramMain.Instance != null)
                        {
                            Vector2 scrSz = NodegramMain.Instance.GetScreenSizeGameUnits();
                            results[0] = scrSz.x;
                            results[1] = scrSz.y;
                        }
                        break;

                    case NodeType.Trigger:
                        float trigIn = GetInputValue(nodeId, 0);
                        // A countdown starts only on a rising edge, when the previous input was
                        // about 0 and the new one isn't; a held input doesn't restart it. A
                        // negative delay is treated as 0.
                        if (Mathf.Abs(node.triggerLastInput) < 0.0001f && Mathf.Abs(trigIn) > 0.0001f)
                        {
                            // Start countdown
                            node.triggerCountdown = node.triggerDelay < 0 ? 0 : node.triggerDelay;
                        }
                        // Stored after the edge test so the next evaluation compares against this
                        // one.
                        node.triggerLastInput = trigIn;

                        float trigOut = 0f;
                        // The node fires once: with delay 2 the edge evaluation sets 2 and then
                        // decrements to 1, the next evaluation decrements to 0, and the one after
                        // that outputs 1 and parks the countdown at -1 until the next edge.
                        if (node.triggerCountdown == 0)
                        {
                            trigOut = 1f;
                            node.triggerCountdown = -1; // Done
                        }
                        else if (node.triggerCountdown > 0)
                        {
                            node.triggerCountdown--;
                        }
                        results[0] = trigOut;
                        break;

                    case NodeType.Counter:
                        // The input is added on every evaluation, and because of the cache that is
                        // once per pass, so an input of 1 counts up by one per frame.
                        float count = GetInputValue(nodeId, 0);
                        node.counterValue += count;

                        if (node.counterType == 1) // Fixed
                        {
                            // Fixed mode holds the value inside [counterMin, counterMax]; the
                            // clamped value is stored, so later additions start from the limit.
                            node.counterValue = Mathf.Clamp(node.counterValue, node.counterMin, node.counterMax);
                        }
                        else if (node.counterType == 2) // Loop
                        {
                            float range = node.counterMax - node.counterMin;
                            if (range > 0f)
                            {
                                // Loop mode wraps into [min, max): min 0, max 10, value 9 plus 3
                                // gives 12, and Repeat(12, 10) yields 2. If max isn't above min,
                                // the value isn't wrapped.
                                node.counterValue = node.counterMin + Mathf.Repeat(node.counterValue - node.counterMin, range);
                            }
                        }
                        results[0] = node.counterValue;
                        break;

                    case NodeType.Var:
                        // Port 1 works as a write-enable: while it is non-zero the value on port 0
                        // is latched, and otherwise the stored value is held.
                        float vSet = GetInputValue(nodeId, 1);
                        if (Mathf.Abs(vSet) > 0.0001f)
                        {
                            node.varStoredValue = GetInputValue(nodeId, 0);
                        }
                        results[0] = node.varStoredValue;
                        break;

                    case NodeType.Array:
                        // The array always has 64 slots; a missing or shorter array is replaced by
                        // 64 zeros, which discards its old contents.
                        if (node.arrayValues == null || node.arrayValues.Length < 64)
                        {
                            node.arrayValues = new float[64];
                        }

                        // The index is rounded and clamped, so 70.4 reads slot 63 and -2 reads
                        // slot 0.
                        int aIdx = Mathf.Clamp(Mathf.RoundToInt(GetInputValue(nodeId, 1)), 0, 63);
                        // As with Var, a non-zero port 2 writes port 0 into the slot before it is
                        // read, so the output shows the new value in the same pass.
                        float aSet = GetInputValue(nodeId, 2);
                        if (Mathf.Abs(aSet) > 0.0001f)
                        {
                            node.arrayValues[aIdx] = GetInputValue(nodeId, 0);
                        }
                        results[0] = node.arrayValues[aIdx];
                        break;

                    case NodeType.Arctan:
                        float x = GetInputValue(nodeId, 0);
                        float y = GetInputValue(nodeId, 1);
                        // Atan2 takes y first; the result is in degrees in (-180, 180], so x 0 and
                        // y 1 give 90.
                        results[0] = Mathf.Atan2(y, x) * Mathf.Rad2Deg;
                        break;

                    case NodeType.AngleToPos:
                        // Input is in degrees and the output is a unit vector: 90 gives about (0,
                        // 1).
                        float angle = GetInputValue(nodeId, 0) * Mathf.Deg2Rad;
                        results[0] = Mathf.Cos(angle);
                        results[1] = Mathf.Sin(angle);
                        break;

                    case NodeType.Random:
                        // Unwired, a new number is drawn every evaluation; wired, a new one is
                        // drawn only while the input is non-zero, and otherwise the last value is
                        // held.
                        bool isRandConnected = document.connections.Exists(c => c.inputNodeId == nodeId && c.inputPortIndex == 0);
                        bool shouldGen = true;
                        if (isRandConnected)
                        {
                            shouldGen = !Mathf.Approximately(GetInputValue(nodeId, 0), 0f);
                        }

                        // The first evaluation always draws, so a gated node never starts from an
                        // undefined value.
                        if (shouldGen || !node.randomInitialized)
                        {
                            // The integer Range overload excludes its upper bound: constValue 6.7
                            // gives maxVal 6 and results 0 to 5, and any constValue below 2 always
                            // gives 0.
                            int maxVal = Mathf.Max(1, Mathf.FloorToInt(node.constValue));
                            node.randomLastValue = UnityEngine.Random.Range(0, maxVal);
                            node.randomInitialized = true;
                        }
                        results[0] = node.randomLastValue;
                        break;

                    case NodeType.Int:
                        float input = GetInputValue(nodeId, 0);
                        if (node.intType == 0) // Truncate
                        {
                            // Truncation moves toward zero and floor moves downward: -2.5 gives -2
                            // here and -3 below.
                            results[0] = (int)input;
                        }
                        else // Floor
                        {
                            results[0] = Mathf.FloorToInt(input);
                        }
                        break;

                    case NodeType.Compare:
                        float leftVal = GetInputValue(nodeId, 0);
                        float rightVal = GetInputValue(nodeId, 1);
                        bool compResult = false;

                        // Equality modes 0 and 3 use Approximately, so tiny float differences
                        // still count as equal. An unknown mode leaves the result false and
                        // outputs 0.
                        switch (node.compareMode)
                        {
                            case 0: // ==
                                compResult = Mathf.Approximately(leftVal, rightVal);
                                break;
                            case 1: // >
                                compResult = leftVal > rightVal;
                                break;
                            case 2: // <
                                compResult = leftVal < rightVal;
                                break;
                            case 3: // !=
                                compResult = !Mathf.Approximately(leftVal, rightVal);
                                break;
                            case 4: // >=
                                compResult = leftVal >= rightVal;
                                break;
                            case 5: // <=
                                compResult = leftVal <= rightVal;
                                break;
                        }
                        results[0] = compResult ? 1f : 0f;
                        break;

                    case NodeType.Not:
                        float inv = GetInputValue(nodeId, 0);
                        // Logical not over floats: about 0 gives 1, and any other value gives 0.
                        results[0] = Mathf.Approximately(inv, 0f) ? 1f : 0f;
                        break;

                    case NodeType.Contact:
                        results[0] = node.contactValue;
                        break;

                    case NodeType.Keyboard:
                        results[0] = IsAnyKeyboardKeyHeld(node.keyboardKeys) ? 1f : 0f;
                        break;

                    case NodeType.GetPos:
                        // A parent id, when set, takes precedence over the explicitly chosen
                        // target.
                        string posTgt = !string.IsNullOrEmpty(node.parentNodeId) ? node.parentNodeId : node.getTargetNodeId;
                        if (!string.IsNullOrEmpty(posTgt) && NodegramMain.Instance != null)
                        {
                            Vector2 pos = NodegramMain.Instance.GetPlayObjectPosition(posTgt, node.getCoordMode);
                            results[0] = pos.x;
                            results[1] = pos.y;
                        }
                        else
                        {
                            results[0] = 0f;
                            results[1] = 0f;
                        }
                        break;

                    case NodeType.GetRot:
                        string rotTgt = !string.IsNullOrEmpty(node.parentNodeId) ? node.parentNodeId : node.getTargetNodeId;
                        if (!string.IsNullOrEmpty(rotTgt) && NodegramMain.Instance != null)
                        {
                            results[0] = NodegramMain.Instance.GetPlayObjectRotation(rotTgt, node.getCoordMode);
                        }
                        else
                        {
                            results[0] = 0f;
                        }
                        break;

                    case NodeType.Velocity:
                        // Only the parent id is used as a target; without a parent or without
                        // NodegramMain the velocity is 0.
                        string velTgt = node.parentNodeId;
                        if (!string.IsNullOrEmpty(velTgt) && NodegramMain.Instance != null)
                        {
                            Vector2 pos = NodegramMain.Instance.GetPlayObjectPosition(velTgt, 0);
                            int fps = GetSettingFps();
                            // The averaging window is 1 to 10 frames, and the history holds one
                            // more position than the window.
                            int framesN = Mathf.Clamp(node.velocityFrames, 1, 10);

                            if (!velHistory.TryGetValue(nodeId, out List<Vector2> hist))
                            {
                                hist = new List<Vector2>();
                                velHistory[nodeId] = hist;
                            }

                            hist.Add(pos);
                            int maxHistSize = framesN + 1;
                            if (hist.Count > maxHistSize)
                            {
                                hist.RemoveRange(0, hist.Count - maxHistSize);
                            }

                            int denomT = hist.Count - 1;
                            // Each evaluation counts as one frame at the Setting fps: window 2,
                            // fps 60 and x positions 0, 1, 2 give (2 - 0) * 60 / 2 = 60 units per
                            // second. The first evaluation has one sample and gives zero.
                            Vector2 vel = denomT > 0 ? (pos - hist[0]) * fps / denomT : Vector2.zero;
                            results[0] = vel.x;
                            results[1] = vel.y;
                        }
                        else
                        {
                            results[0] = 0f;
                            results[1] = 0f;
                        }
                        break;

                    case NodeType.Touch:
                        results[0] = node.touchScreenX;
                        results[1] = node.touchScreenY;
                        results[2] = node.touchSignal;
                        break;
                }
            }
            catch (Exception e)
            {
                // An exception inside a node is logged and not rethrown; whatever ports were set
                // before it are still cached and returned for this pass.
                Debug.LogError($"Error evaluating node {nodeId}: {e.Message}");
            }

            // Removed before caching so later reads in this pass hit the cache rather than the
            // cycle check.
            evaluatingNodes.Remove(nodeId);
            nodeOutputsCache[nodeId] = results;

            // Ports outside the node's output range read 0.
            if (portIndex < results.Length)
            {
                return results[portIndex];
            }
            return 0f;
        }

        // --- Keycode and Input Parsing Helpers ---

        private bool IsAnyKeyboardKeyHeld(string keys)
        {
            if (string.IsNullOrEmpty(keys)) return false;

            for (int i = 0; i < keys.Length; i++)
            {
                char c = keys[i];
                if (c == '\\' && i + 1 < keys.Length)
                {
                    char nextChar = keys[i + 1];
                    // Skips the escaped character so it isn't checked a second time as a plain
                    // key.
                    i++;
                    switch (char.ToLower(nextChar))
                    {
                        case 'u': if (Input.GetKey(KeyCode.UpArrow)) return true; break;
                        case 'd': if (Input.GetKey(KeyCode.DownArrow)) return true; break;
                        case 'l': if (Input.GetKey(KeyCode.LeftArrow)) return true; break;
                        case 'r': if (Input.GetKey(KeyCode.RightArrow)) return true; break;
                        case 's': if (Input.GetKey(KeyCode.Space)) return true; break;
                        case 'e': if (Input.GetKey(KeyCode.Return) || Input.GetKey(KeyCode.KeypadEnter)) return true; break;
                        case '\\': if (Input.GetKey(KeyCode.Backslash)) return true; break;
                        default:
                            // Other escaped characters are read as plain keys, so "\a" behaves
                            // like "a".
                            if (IsCharKeyHeld(nextChar)) return true;
                            break;
                    }
                }
                else
                {
                    // A lone trailing backslash falls through here and, not being a letter, digit
                    // or space, matches nothing.
                    if (IsCharKeyHeld(c)) return true;
                }
            }
            return false;
        }

        private bool IsCharKeyHeld(char c)
        {
            if (c == ' ') return Input.GetKey(KeyCode.Space);
            char lower = char.ToLower(c);
            if (lower >= 'a' && lower <= 'z')
            {
                // Letters are mapped by their offset from KeyCode.A, which relies on Unity's
                // letter key codes being consecutive; 'c' becomes KeyCode.A + 2, which is C.
                return Input.GetKey((KeyCode)((int)KeyCode.A + (lower - 'a')));
            }
            if (lower >= '0' && lower <= '9')
            {
                // Digits map to the top-row Alpha keys, not the keypad.
                return Input.GetKey((KeyCode)((int)KeyCode.Alpha0 + (lower - '0')));
            }
            return false;
        }

        private float GetAxisSafe(string axisName)
        {
            // Input.GetAxis throws for an axis that isn't set up, so any failure here reads as 0
            // and lets the fallback chains above move on.
            try
            {
                return Input.GetAxis(axisName);
            }
            catch
            {
                return 0f;
            }
        }

        private KeyCode GetGamepadButtonKeyCode(int mode)
        {
            // Modes 1 to 8 select joystick buttons 0 to 5, then 7, then 6; any other mode,
            // including 0, yields None, and the Button case then skips the key check.
            return mode switch
            {
                1 => KeyCode.JoystickButton0,
                2 => KeyCode.JoystickButton1,
                3 => KeyCode.JoystickButton2,
                4 => KeyCode.JoystickButton3,
                5 => KeyCode.JoystickButton4,
                6 => KeyCode.JoystickButton5,
                7 => KeyCode.JoystickButton7,
                8 => KeyCode.JoystickButton6,
                _ => KeyCode.None,
            };
        }
    }
}
