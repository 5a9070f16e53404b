/*
 * Converts a NodegramDocument to and from a small line-based YAML subset. Serialize writes a
 * version header, one flow-map line per node, an optional tags list and one line per connection,
 * and it replaces node ids with positions in the node list. Deserialize sorts lines by section and
 * parses each flow map with ParseFlowMap. It then builds nodes with fresh ids through ApplyMap and
 * resolves index references in a second pass. A field is omitted when it equals its default, so
 * each key and default in Serialize must match the key and fallback in ApplyMap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Nodegram
{
    /// <summary>
    /// .nodegram YAML シリアライズ。
    /// </summary>
    public static class NodegramYaml
    {
        // ==================== 256ピクセル RLE texture codec ====================
        // index 値: -1透明 / 0..126パレット。1ピクセル=7ビット(127=透明)、
        // 連続同値は run でまとめる（>=2区間）。1バイトを2文字の16進数字に。
        // 形式: [code(2hex)] ([MSB=1 ならさらに run(2hex)])  ※1区間 同値 繰返し回数
        // ・1ピクセル非圧縮 = 2文字、2ピクセル同値以上 = 4文字。
        public static string EncodeTexture(int[] px)
        {
            StringBuilder sb = new StringBuilder();
            // Always encodes exactly 256 pixels: a null or short array is padded with -1, and
            // entries past 256 are ignored.
            int N = 256; int i = 0;
            while (i < N)
            {
                int v = (px != null && i < px.Length) ? px[i] : -1;
                // Negative values become 127, the transparent code; other values keep only their
                // low 7 bits, so a value of 127 also reads back as transparent.
                int code = (v < 0) ? 0x7F : (v & 0x7F);
                // The run is measured on the raw value v, before masking, by counting how many
                // following pixels equal it.
                int run = 1;
                while (i + run < N && ((px != null && i + run < px.Length) ? px[i + run] : -1) == v) run++;
                if (run >= 2)
                {
                    // A run writes its code with the high bit set, then a length byte; for example
                    // pixels 3,3,3 followed by a lone 5 give 83 03 then 05.
                    sb.Append((128 | code).ToString("X2"));
                    // A length byte holds at most 255, so a longer run is split: 256 transparent
                    // pixels encode as FF FF and then 7F for the last one.
                    int rr = Mathf.Min(run, 255);
                    sb.Append(rr.ToString("X2"));
                    i += rr;
                }
                else
                {
                    // A single pixel is one byte with the high bit clear and needs no length byte.
                    sb.Append(code.ToString("X2"));
                    i++;
                }
            }
            return sb.ToString();
        }
        public static int[] DecodeTexture(string s)
        {
            int[] px = new int[256];
            // Starts fully transparent, so a null, empty or short string leaves the rest of the
            // 256 pixels at -1.
            for (int j = 0; j < 256; j++) px[j] = -1;
            if (string.IsNullOrEmpty(s)) return px;
            int p = 0; int o = 0;
            // Reads two hex characters at a time and stops when the string runs out, when only an
            // odd trailing character is left, or when 256 pixels are filled.
            while (p + 2 <= s.Length && o < 256)
            {
                int code = HexByte(s, p); p += 2;
                bool isRun = (code & 128) != 0;
                int c = code & 0x7F;
                int v = (c == 0x7F) ? -1 : c;
                int rr = 1;
                // A run byte with no length byte after it counts as a single pixel; a length of 00
                // writes nothing.
                if (isRun && p + 2 <= s.Length) { rr = HexByte(s, p); p += 2; }
                // The o < 256 check clips any run that would go past the buffer.
                for (int k = 0; k < rr && o < 256; k++) px[o++] = v;
            }
            return px;
        }
        static int HexByte(string s, int pos)
        {
            int hi = HexVal(s[pos]);
            int lo = HexVal(s[pos + 1]);
            return (hi << 4) | lo;
        }
        static int HexVal(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            // Any character that is not a hex digit counts as 0 rather than failing.
            return 0;
        }

        // ==================== Serialize ====================

        public static string Serialize(NodegramDocument doc)
        {
            var sb = new StringBuilder();
            // Deserialize skips this header line and never reads the number.
            sb.Append("nodegram: 2\n");
            // ノードのUUIDは保存しない。参照(親子/ゲット対象/出力)はノード配列index(0始まり)で行う。
            Dictionary<string, int> idxOf = new Dictionary<string, int>();
            // Maps each node id to its list position. Nodes with an empty id get no entry, so
            // parent, target and connection references to them are dropped, and for a duplicate id
            // the later position wins.
            for (int i = 0; i < doc.nodes.Count; i++)
                if (!string.IsNullOrEmpty(doc.nodes[i].id)) idxOf[doc.nodes[i].id] = i;
            // デフォルト値との比較用
            var dummy = new NodeData();

            // === nodes ===
            sb.Append("nodes:\n");
            foreach (var n in doc.nodes)
            {
                var items = new List<string>();
                // The type is written by enum name, not by number.
                items.Add("t: " + n.type.ToString());
                AddF(items, "gx", n.position.x, 0f); AddF(items, "gy", n.position.y, 0f);
                AddF(items, "px", n.layoutPosition.x, 0f); AddF(items, "py", n.layoutPosition.y, 0f);
                // Fields with a non-zero default compare against a freshly constructed NodeData,
                // so they are omitted only while they still hold the constructor's value, which
                // ApplyMap uses as its fallback.
                AddF(items, "r", n.layoutRotation, 0f); AddF(items, "w", n.layoutWidthRatio, dummy.layoutWidthRatio);
                AddI(items, "h", n.fontSize, dummy.fontSize);
                AddI(items, "ci", n.textColorIndex, 0);
                AddF(items, "cv", n.constValue, 0f);
                AddStr(items, "tv", n.textValue, dummy.textValue);
                AddI(items, "cm", n.coordMode, dummy.coordMode);
                AddI(items, "rb", n.rigidbodyMode, 0); AddI(items, "ly", n.layer, 0);
                AddB(items, "so", n.showOutlineInPlay, false);
                int pIdx;
                // A parent whose id has no index is left out, so the loaded node has no parent.
                if (!string.IsNullOrEmpty(n.parentNodeId) && idxOf.TryGetValue(n.parentNodeId, out pIdx)) items.Add("pa: " + pIdx);
                // Texture の追加親ノード IDリスト（複数親。ノードindex 0始まりのカンマ区切り）
                if (n.type == NodeType.Texture && n.textureParentIds != null && n.textureParentIds.Count > 0)
                {
                    StringBuilder tpa = new StringBuilder();
                    foreach (string tpid in n.textureParentIds)
                    {
                        int tpIdx;
                        if (idxOf.TryGetValue(tpid, out tpIdx))
                        {
                            if (tpa.Length > 0) tpa.Append(",");
                            tpa.Append(tpIdx);
                        }
                    }
                    // The index list is quoted so ParseFlowMap does not split its commas into
                    // separate keys; it is omitted when no parent id resolves.
                    if (tpa.Length > 0) items.Add("tpa: \"" + tpa.ToString() + "\"");
                }
                AddI(items, "bv", n.buttonVisualType, 0); AddI(items, "bo", n.buttonOutputType, 0);
                AddI(items, "sv", n.stickVisualType, 0); AddI(items, "ss", n.stickSignalMode, 0);
                AddF(items, "st", n.stickThreshold, dummy.stickThreshold);
                // Booleans use literal defaults here and the same literals in ApplyMap; sl, dy and
                // vi default to true.
                AddB(items, "sl", n.stickLimitToOneAxis, true);
                AddI(items, "ct", n.counterType, 0); AddI(items, "tdl", n.triggerDelay, 0);
                AddF(items, "cmin", n.counterMin, 0f); AddF(items, "cmax", n.counterMax, dummy.counterMax);
                AddI(items, "it", n.intType, 0); AddI(items, "cp", n.compareMode, 0);
                AddI(items, "ctt", n.contactTargetType, 0);
                AddStr(items, "cttag", n.contactTargetTag, "");
                AddStr(items, "otag", n.objectTag, ""); AddStr(items, "dbtag", n.destroyedByTag, "");
                AddStr(items, "dbtag2", n.destroyedByTag2, ""); AddStr(items, "dbtag3", n.destroyedByTag3, "");
                AddB(items, "tf", n.textureFlip, false);
                AddI(items, "vf", n.velocityFrames, dummy.velocityFrames);
                AddI(items, "cst", n.contactShapeType, 0);
                AddB(items, "dy", n.dynamicsEnabled, true);
                AddB(items, "vi", n.visible, true);
                AddI(items, "om", n.orientationMode, 0);
                AddI(items, "sbc", n.stopButtonColorIndex, 0);
                AddI(items, "fps", n.settingFps, dummy.settingFps);
                AddStr(items, "kk", n.keyboardKeys, "");
                AddF(items, "cms", n.characterMoveSpeed, dummy.characterMoveSpeed);
                AddF(items, "cjp", n.characterJumpPower, dummy.characterJumpPower);
                // Texture ノード: 256ピクセル RLE（連続同値を7ビット+8ビットでまとめる）
                if (n.texturePixels != null)
                    items.Add("tex: \"" + EncodeTexture(n.texturePixels) + "\"");
                AddI(items, "bc", n.bulletCount, dummy.bulletCount);
                AddI(items, "si", n.shootInterval, dummy.shootInterval);
                AddF(items, "sp", n.shootSpeed, dummy.shootSpeed);
                AddI(items, "sst", n.shotShapeType, 0);
                AddI(items, "bs", n.bulletSize, dummy.bulletSize);
                AddI(items, "bci", n.bulletColorIndex, 0);
                int gtIdx;
                if (!string.IsNullOrEmpty(n.getTargetNodeId) && idxOf.TryGetValue(n.getTargetNodeId, out gtIdx)) items.Add("gt: " + gtIdx);
                AddI(items, "gc", n.getCoordMode, 0);
                AddI(items, "sn", n.soundNoteIndex, 0);
                AddF(items, "svol", n.soundVolume, dummy.soundVolume);
                AddI(items, "brkci", n.breakColorIndex, 0);
                AddI(items, "bet", n.breakEffectType, 0);
                AddStr(items, "brktag", n.breakTargetTag, "");
                AddI(items, "skm", n.stickKeyMode, 0);
                AddI(items, "scm", n.stickCntlMode, 0);
                AddI(items, "bcm", n.buttonCntlMode, 0);
                AddB(items, "hpc", n.hideOnPC, false);
                AddI(items, "os", n.objectStyle, 0);
                AddB(items, "nl", n.isNull, false);
                // --- Setting / Var / Array ---
                AddF(items, "gv", n.gravityValue, dummy.gravityValue);
                AddF(items, "sfr", n.settingFriction, dummy.settingFriction);
                AddF(items, "sbn", n.settingBounciness, 0f);
                AddF(items, "sdr", n.settingDrag, 0f);
                AddF(items, "vv", n.varInitValue, 0f);
                if (n.arrayInitValues != null)
                {
                    // Finds the last non-zero entry so trailing zeros are not written; an empty or
                    // all-zero array writes no av key at all.
                    int lastNz = -1;
                    for (int k = 0; k < n.arrayInitValues.Length; k++)
                        if (n.arrayInitValues[k] != 0f) lastNz = k;
                    if (lastNz >= 0)
                    {
                        StringBuilder avSb = new StringBuilder();
                        // Example: 1, 0, 2.5, 0, 0 is written as "1,0,2.5", and ApplyMap then
                        // builds a three-element array from it.
                        for (int k = 0; k <= lastNz; k++)
                        {
                            if (k > 0) avSb.Append(",");
                            avSb.Append(n.arrayInitValues[k].ToString("0.######", CultureInfo.InvariantCulture));
                        }
                        items.Add("av: \"" + avSb.ToString() + "\"");
                    }
                }

                // Each node becomes one line, such as   - {t: Plus, gx: 120, gy: -40}; this list
                // order is the index every reference uses.
                sb.Append("  - {").Append(string.Join(", ", items)).Append("}\n");
            }

            // === tags（全体設定: タグ一覧。保存側が全リストを書き、読込側が再構築） ===
            if (doc.tags != null && doc.tags.Count > 0)
            {
                sb.Append("tags:\n");
                // Each tag is quoted with backslashes and quotes escaped; a null tag is written as
                // an empty string, which Deserialize skips.
                foreach (var tg in doc.tags)
                    sb.Append("  - \"").Append((tg ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"")).Append("\"\n");
            }

            // === conns ===
            sb.Append("conns:\n");
            foreach (var c in doc.connections)
            {
                // Null entries, and edges where either endpoint has no index, are not written.
                if (c == null) continue;
                int oIdx, iIdx;
                if (idxOf.TryGetValue(c.outputNodeId ?? "", out oIdx) && idxOf.TryGetValue(c.inputNodeId ?? "", out iIdx))
                    sb.Append("  - {o: ").Append(oIdx).Append(", op: ").Append(c.outputPortIndex).Append(", i: ").Append(iIdx).Append(", ip: ").Append(c.inputPortIndex).Append("}\n");
                // 参照できないエッジ（ノード無し）は保存しない
            }

            return sb.ToString();
        }

        // ==================== Deserialize ====================

        public static NodegramDocument Deserialize(string yaml)
        {
            var doc = new NodegramDocument();
            // A null or empty string gives an empty document rather than an error.
            if (string.IsNullOrEmpty(yaml)) return doc;

            // Carriage returns are removed so files with Windows line endings parse the same way.
            var lines = yaml.Replace("\r", "").Split('\n');
            string mode = "";
            var nodeLines = new List<Dictionary<string, string>>();
            var connLines = new List<Dictionary<string, string>>();

            foreach (var raw in lines)
            {
                // Every line is trimmed first, so indentation does not matter and section names
                // are matched at the start of the trimmed text.
                string line = raw.Trim();
                if (line.Length == 0) continue;
                if (line.StartsWith("nodegram")) continue;
                if (line.StartsWith("nodes:")) { mode = "nodes"; continue; }
                if (line.StartsWith("conns:")) { mode = "conns"; continue; }
                if (line.StartsWith("tags:")) { mode = "tags"; continue; }

                // Tag lines are read directly rather than through ParseFlowMap: surrounding quotes
                // are removed, escapes are undone, and an empty tag is dropped.
                if (mode == "tags" && line.StartsWith("-"))
                {
                    string tag = line.Substring(1).Trim();
                    if (tag.Length >= 2 && tag[0] == '"' && tag[tag.Length - 1] == '"') tag = tag.Substring(1, tag.Length - 2);
                    tag = tag.Replace("\\\"", "\"").Replace("\\\\", "\\");
                    if (!string.IsNullOrEmpty(tag)) doc.tags.Add(tag);
                    continue;
                }

                // Other records must be dash items holding a flow map; a record seen before any
                // section header is parsed but kept nowhere.
                if (!line.StartsWith("-")) continue;
                int bi = line.IndexOf('{');
                if (bi < 0) continue;

                var rec = ParseFlowMap(line.Substring(bi));
                if (mode == "nodes") nodeLines.Add(rec);
                else if (mode == "conns") connLines.Add(rec);
            }

            // nodes
            var indexToId = new List<string>();
            // First pass: every node gets a new GUID, so ids change on each load and only list
            // positions carry over.
            foreach (var m in nodeLines)
            {
                var node = new NodeData { id = Guid.NewGuid().ToString() };
                ApplyMap(node, m);
                doc.nodes.Add(node);
                indexToId.Add(node.id);
            }
            // The second pass runs after all nodes exist, so a parent or target index may point
            // forward in the list; a non-numeric or out-of-range index is ignored.
            for (int i = 0; i < nodeLines.Count; i++)
            {
                var m = nodeLines[i];
                string pa; int pv;
                if (m.TryGetValue("pa", out pa) && int.TryParse(pa, out pv) && pv >= 0 && pv < indexToId.Count)
                    doc.nodes[i].parentNodeId = indexToId[pv];
                string gt; int gtv;
                if (m.TryGetValue("gt", out gt) && int.TryParse(gt, out gtv) && gtv >= 0 && gtv < indexToId.Count)
                    doc.nodes[i].getTargetNodeId = indexToId[gtv];
                string tpa; int tpv;
                if (m.TryGetValue("tpa", out tpa) && !string.IsNullOrEmpty(tpa))
                {
                    // The list is replaced even when no entry resolves, leaving an empty list
                    // rather than null.
                    doc.nodes[i].textureParentIds = new List<string>();
                    // カンマ区切り。各要素がノードindex(0始まり)
                    var items = tpa.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var part in items)
                    {
                        if (int.TryParse(part, out tpv) && tpv >= 0 && tpv < indexToId.Count)
                            doc.nodes[i].textureParentIds.Add(indexToId[tpv]);
                    }
                }
            }

            // conns（元のノード配列index(0始まり)で参照）
            foreach (var m in connLines)
            {
                string o, ix; int oi, ii;
                // A connection missing either endpoint, or with a bad or out-of-range index, is
                // dropped, so no loaded connection refers to a missing node.
                if (!m.TryGetValue("o", out o) || !m.TryGetValue("i", out ix)) continue;
                if (!int.TryParse(o, out oi) || !int.TryParse(ix, out ii)) continue;
                if (oi < 0 || oi >= indexToId.Count || ii < 0 || ii >= indexToId.Count) continue;
                var c = new ConnectionData { outputNodeId = indexToId[oi], inputNodeId = indexToId[ii] };
                string opv, ipv;
                // A missing port key keeps ConnectionData's initial value, but a present
                // unparsable one sets 0, because int.TryParse writes 0 to its out argument on
                // failure.
                if (m.TryGetValue("op", out opv)) int.TryParse(opv, out c.outputPortIndex);
                if (m.TryGetValue("ip", out ipv)) int.TryParse(ipv, out c.inputPortIndex);
                doc.connections.Add(c);
            }

            return doc;
        }

        static void ApplyMap(NodeData n, Dictionary<string, string> m)
        {
            string ts;
            if (m.TryGetValue("t", out ts))
            {
                // The name is matched ignoring case, and Print is read as Text. An unknown name
                // makes Enum.Parse throw; the exception is swallowed and the node keeps its
                // constructor type. Enum.Parse also accepts a numeric string.
                try
                {
                    if (ts.Equals("Print", StringComparison.OrdinalIgnoreCase))
                        n.type = NodeType.Text;  // 旧仕様の別名
                    else
                        n.type = (NodeType)Enum.Parse(typeof(NodeType), ts, true);
                }
                catch { }
            }
            n.position = new Vector2(GetF(m, "gx", 0f), GetF(m, "gy", 0f));
            n.layoutPosition = new Vector2(GetF(m, "px", 0f), GetF(m, "py", 0f));
            n.layoutRotation = GetF(m, "r", 0f);
            // Fields with non-zero defaults fall back to the node's current value, which is the
            // fresh NodeData default, matching the comparison Serialize made.
            n.layoutWidthRatio = GetF(m, "w", n.layoutWidthRatio);
            n.fontSize = GetI(m, "h", n.fontSize);
            n.textColorIndex = GetI(m, "ci", 0);
            n.constValue = GetF(m, "cv", 0f);
            string tv;
            // String fields are assigned only when their key is present; an absent key keeps the
            // constructor's value, while an empty quoted value sets an empty string.
            if (m.TryGetValue("tv", out tv)) n.textValue = tv;
            n.coordMode = GetI(m, "cm", n.coordMode);
            n.rigidbodyMode = GetI(m, "rb", 0);
            n.layer = GetI(m, "ly", 0);
            n.showOutlineInPlay = GetB(m, "so", false);
            n.buttonVisualType = GetI(m, "bv", 0); n.buttonOutputType = GetI(m, "bo", 0);
            n.stickVisualType = GetI(m, "sv", 0); n.stickSignalMode = GetI(m, "ss", 0);
            n.stickThreshold = GetF(m, "st", n.stickThreshold); n.stickLimitToOneAxis = GetB(m, "sl", true);
            n.counterType = GetI(m, "ct", 0); n.triggerDelay = GetI(m, "tdl", 0);
            n.counterMin = GetF(m, "cmin", 0f); n.counterMax = GetF(m, "cmax", n.counterMax);
            n.intType = GetI(m, "it", 0); n.compareMode = GetI(m, "cp", 0);
            n.contactTargetType = GetI(m, "ctt", 0);
            string v;
            if (m.TryGetValue("cttag", out v)) n.contactTargetTag = v;
            if (m.TryGetValue("otag", out v)) n.objectTag = v;
            if (m.TryGetValue("dbtag", out v)) n.destroyedByTag = v;
            if (m.TryGetValue("dbtag2", out v)) n.destroyedByTag2 = v;
            if (m.TryGetValue("dbtag3", out v)) n.destroyedByTag3 = v;
            n.textureFlip = GetB(m, "tf", false);
            n.velocityFrames = GetI(m, "vf", n.velocityFrames);
            n.contactShapeType = GetI(m, "cst", 0);
            n.dynamicsEnabled = GetB(m, "dy", true);
            n.visible = GetB(m, "vi", true);
            n.orientationMode = GetI(m, "om", 0);
            n.stopButtonColorIndex = GetI(m, "sbc", 0);
            n.settingFps = GetI(m, "fps", n.settingFps);
            if (m.TryGetValue("kk", out v)) n.keyboardKeys = v;
            n.characterMoveSpeed = GetF(m, "cms", n.characterMoveSpeed);
            n.characterJumpPower = GetF(m, "cjp", n.characterJumpPower);
            // A tex key replaces the pixels with a full 256-entry array; without it, texturePixels
            // keeps whatever the constructor set.
            if (m.TryGetValue("tex", out v))
                n.texturePixels = DecodeTexture(v);  // 256ピクセル RLE 圧縮
            n.bulletCount = GetI(m, "bc", n.bulletCount);
            n.shootInterval = GetI(m, "si", n.shootInterval);
            n.shootSpeed = GetF(m, "sp", n.shootSpeed);
            n.shotShapeType = GetI(m, "sst", 0); n.bulletSize = GetI(m, "bs", n.bulletSize);
            n.bulletColorIndex = GetI(m, "bci", 0);
            n.getCoordMode = GetI(m, "gc", 0);
            n.soundNoteIndex = GetI(m, "sn", 0); n.soundVolume = GetF(m, "svol", n.soundVolume);
            n.breakColorIndex = GetI(m, "brkci", 0); n.breakEffectType = GetI(m, "bet", 0);
            if (m.TryGetValue("brktag", out v)) n.breakTargetTag = v;
            n.stickKeyMode = GetI(m, "skm", 0); n.stickCntlMode = GetI(m, "scm", 0);
            n.buttonCntlMode = GetI(m, "bcm", 0); n.hideOnPC = GetB(m, "hpc", false);
            n.objectStyle = GetI(m, "os", 0);
            n.isNull = GetB(m, "nl", false);
            // --- Setting / Var / Array ---
            n.gravityValue = GetF(m, "gv", n.gravityValue);
            n.settingFriction = GetF(m, "sfr", n.settingFriction);
            n.settingBounciness = GetF(m, "sbn", 0f);
            n.settingDrag = GetF(m, "sdr", 0f);
            n.varInitValue = GetF(m, "vv", 0f);
            string avStr;
            if (m.TryGetValue("av", out avStr) && !string.IsNullOrEmpty(avStr))
            {
                string[] parts = avStr.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                float[] arr = new float[parts.Length];
                // A part that fails to parse becomes 0, because float.TryParse writes 0 on
                // failure; the array length always equals the number of non-empty parts.
                for (int k = 0; k < parts.Length; k++) float.TryParse(parts[k], NumberStyles.Float, CultureInfo.InvariantCulture, out arr[k]);
                n.arrayInitValues = arr;
            }
        }

        /// <summary>{ key: val, key: "quoted, str" } をパース。</summary>
        static Dictionary<string, string> ParseFlowMap(string s)
        {
            var d = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(s)) return d;
            // Only the text between the first { and the last } is parsed; when they are not found
            // in that order the whole string is used.
            int open = s.IndexOf('{');
            int close = s.LastIndexOf('}');
            if (open >= 0 && close > open) s = s.Substring(open + 1, close - open - 1);

            var parts = new List<string>();
            var cur = new StringBuilder();
            bool inQuote = false;
            // Splits the map into parts at commas that are outside quotes.
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                // Inside quotes a backslash escapes the next character (\" or \\, and \n for a line
                // break) as Serialize wrote it, so the character is kept unescaped and a \" does not
                // end the string.
                if (ch == '\\' && inQuote && i + 1 < s.Length) { cur.Append(s[++i] == 'n' ? '\n' : s[i]); continue; }
                // Quote characters stay in the part so the stripping below can recognize a quoted
                // value.
                if (ch == '"') { inQuote = !inQuote; cur.Append(ch); continue; }
                if (ch == ',' && !inQuote) { parts.Add(cur.ToString()); cur.Clear(); continue; }
                cur.Append(ch);
            }
            // A trailing part is kept only if non-empty, so a trailing comma adds nothing.
            if (cur.Length > 0) parts.Add(cur.ToString());
            foreach (var p in parts)
            {
                // Splitting at the first colon lets values contain colons; a part with no colon is
                // dropped.
                int ci = p.IndexOf(':');
                if (ci < 0) continue;
                string key = p.Substring(0, ci).Trim();
                string val = p.Substring(ci + 1).Trim();
                // Quotes are removed only when the value both starts and ends with one.
                if (val.Length >= 2 && val[0] == '"' && val[val.Length - 1] == '"')
                    val = val.Substring(1, val.Length - 2);
                // A repeated key overwrites the earlier value.
                d[key] = val;
            }
            return d;
        }

        // ==================== Helpers ====================

        static void AddI(List<string> p, string k, int v, int def) { if (v != def) p.Add(k + ": " + v); }
        /// <summary>
        /// Values within 0.0001 of the default are omitted and load back as the default; others use
        /// up to six decimals and a dot in any locale, for example 1.5 or 0.333333.
        /// </summary>
        static void AddF(List<string> p, string k, float v, float def) { if (Mathf.Abs(v - def) > 0.0001f) p.Add(k + ": " + v.ToString("0.######", CultureInfo.InvariantCulture)); }
        /// <summary>
        /// Booleans are written as 1 or 0.
        /// </summary>
        static void AddB(List<string> p, string k, bool v, bool def) { if (v != def) p.Add(k + ": " + (v ? 1 : 0)); }
        static void AddStr(List<string> p, string k, string v, string def)
        {
            if (v == null) return; // null は保存しない
            // A value equal to def is left out, and ApplyMap then keeps the constructor's value
            // for that key.
            if (v == def) return;
            // Backslash is escaped first so the backslashes added for quotes and newlines are not
            // doubled; ParseFlowMap undoes all three.
            p.Add(k + ": \"" + v.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"");
        }
        /// <summary>
        /// A missing key or unparsable text gives def.
        /// </summary>
        static int GetI(Dictionary<string, string> m, string k, int def) { string s; int v; return (m.TryGetValue(k, out s) && int.TryParse(s, out v)) ? v : def; }
        /// <summary>
        /// Parsing uses the invariant culture to match the dot that AddF writes.
        /// </summary>
        static float GetF(Dictionary<string, string> m, string k, float def) { string s; float v; return (m.TryGetValue(k, out s) && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) ? v : def; }
        /// <summary>
        /// A present key is true only for 1, true or True; any other text gives false, not def.
        /// </summary>
        static bool GetB(Dictionary<string, string> m, string k, bool def) { string s; if (!m.TryGetValue(k, out s)) return def; return s == "1" || s == "true" || s == "True"; }
    }
}
