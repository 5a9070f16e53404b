/*
 * Defines the serializable data model of a node graph: a NodegramDocument holds a list of NodeData
 * records, a list of ConnectionData links and a list of tag strings. Connections name their
 * endpoint nodes only by the string id and their ports only by integer index. NodeData is one flat
 * record whose fields cover every node kind, with field initializers supplying the defaults a
 * freshly constructed node starts with. The Clone methods copy down the hierarchy: the document
 * clones each node and connection, and a node duplicates its arrays and list so that editing a
 * copy leaves the original untouched.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Nodegram
{
    /// <summary>
    /// A single class carries the fields for every node kind, so each node holds all of them
    /// whatever its type value. Because it is marked [Serializable] and its fields are public,
    /// Unity's serializer can store it as part of a document.
    /// </summary>
    [Serializable]
    public class NodeData
    {
        /// <summary>
        /// Clone copies the id unchanged, so a cloned node has the same id as its source. Any
        /// lookup by id treats the two as the same node until the copy's id is replaced.
        /// </summary>
        public string id;
        public NodeType type;
        public Vector2 position;

        public float constValue;
        public int textColorIndex;
        public int breakColorIndex;

        /// <summary>
        /// This palette is a static field, so Unity does not serialize it with each node, and every
        /// node shares one array. readonly fixes only the reference: assigning an element changes
        /// that colour for every user of the table. Components are in the 0 to 1 range that Color
        /// expects. Code that indexes into it has to keep the index below RGB8Colors.Length.
        /// </summary>
        public static readonly Color[] RGB8Colors = new Color[]
        {
            new Color(1f, 1f, 1f),
            new Color(0.9569f, 0.9098f, 1f),
            new Color(0.8667f, 0.7059f, 1f),
            new Color(0.7804f, 0.5216f, 1f),
            new Color(0.9098f, 0.9843f, 1f),
            new Color(0.8039f, 0.9725f, 1f),
            new Color(0.5255f, 0.9294f, 1f),
            new Color(0.9686f, 1f, 0.9059f),
            new Color(0.902f, 1f, 0.7059f),
            new Color(0.8471f, 1f, 0.5216f),
            new Color(1f, 0.9098f, 0.9098f),
            new Color(1f, 0.7059f, 0.7059f),
            new Color(1f, 0.5255f, 0.5216f),
            new Color(0.9333f, 0.9333f, 0.9333f),

            new Color(0.5333f, 0f, 1f),
            new Color(0.3137f, 0f, 0.6f),
            new Color(0.1294f, 0f, 0.2941f),

            new Color(0f, 0.8431f, 1f),
            new Color(0f, 0.6745f, 0.8078f),
            new Color(0.0235f, 0.4353f, 0.5216f),

            new Color(0.6745f, 1f, 0f),
            new Color(0.5686f, 0.8588f, 0.0078f),
            new Color(0.3255f, 0.502f, 0f),

            new Color(0.9961f, 0f, 0.0078f),
            new Color(0.8039f, 0f, 0f),
            new Color(0.502f, 0f, 0f),

            new Color(0.8549f, 0.8549f, 0.8549f),
            new Color(0.7373f, 0.6f, 0.8588f),
            new Color(0.5176f, 0.4275f, 0.6f),
            new Color(0.3529f, 0.3176f, 0.3922f),
            new Color(0.6039f, 0.8078f, 0.8588f),
            new Color(0.3451f, 0.4824f, 0.498f),
            new Color(0.1961f, 0.2706f, 0.2941f),
            new Color(0.7647f, 0.8627f, 0.6039f),
            new Color(0.5412f, 0.6039f, 0.4196f),
            new Color(0.2196f, 0.2941f, 0.0784f),
            new Color(0.8588f, 0.3333f, 0.3294f),
            new Color(0.5059f, 0.2392f, 0.2353f),
            new Color(0.2941f, 0.0824f, 0.0824f),
            new Color(0.7098f, 0.7098f, 0.7098f),

            new Color(0.9961f, 0.9098f, 1f),
            new Color(0.9843f, 0.7059f, 1f),
            new Color(0.9765f, 0.5255f, 0.9922f),

            new Color(0.9059f, 0.9569f, 0.9922f),
            new Color(0.7059f, 0.8431f, 1f),
            new Color(0.5216f, 0.749f, 1f),

            new Color(0.8039f, 1f, 0.8353f),
            new Color(0.6039f, 1f, 0.6745f),
            new Color(0.3961f, 1f, 0.5059f),

            new Color(1f, 0.949f, 0.9137f),
            new Color(1f, 0.8353f, 0.702f),
            new Color(1f, 0.7255f, 0.5216f),

            new Color(0.5686f, 0.5686f, 0.5686f),
            new Color(0.9529f, 0f, 1f),
            new Color(0.7569f, 0.0039f, 0.8157f),
            new Color(0.4824f, 0f, 0.498f),
            new Color(0f, 0.502f, 1f),
            new Color(0f, 0.3725f, 0.8039f),
            new Color(0f, 0.2157f, 0.5059f),
            new Color(0f, 0.8549f, 0.102f),
            new Color(0f, 0.6078f, 0.0471f),
            new Color(0f, 0.3412f, 0f),
            new Color(1f, 0.4118f, 0f),
            new Color(0.7882f, 0.3294f, 0.0275f),
            new Color(0.498f, 0.1922f, 0f),
            new Color(0.4235f, 0.4235f, 0.4235f),

            new Color(0.8431f, 0.6f, 0.8549f),
            new Color(0.4941f, 0.2392f, 0.5059f),
            new Color(0.2824f, 0.0863f, 0.2941f),

            new Color(0.6f, 0.7176f, 0.8588f),
            new Color(0.2353f, 0.3647f, 0.502f),
            new Color(0.0824f, 0.1804f, 0.298f),

            new Color(0.5137f, 0.7686f, 0.5569f),
            new Color(0.3412f, 0.502f, 0.3686f),
            new Color(0.0824f, 0.1804f, 0.1059f),

            new Color(0.8627f, 0.7098f, 0.5961f),
            new Color(0.498f, 0.3529f, 0.2471f),
            new Color(0.2902f, 0.1804f, 0.0863f),

            new Color(0.2863f, 0.2784f, 0.2824f),
            new Color(1f, 0.9059f, 0.9608f),
            new Color(1f, 0.7059f, 0.8941f),
            new Color(1f, 0.5255f, 0.8039f),
            new Color(0.9216f, 0.9255f, 1f),
            new Color(0.8196f, 0.8039f, 1f),
            new Color(0.6353f, 0.6039f, 1f),
            new Color(0.9059f, 1f, 0.9804f),
            new Color(0.702f, 1f, 0.949f),
            new Color(0.5216f, 1f, 0.9098f),
            new Color(1f, 0.9961f, 0.9137f),
            new Color(1f, 0.9843f, 0.7059f),
            new Color(1f, 0.9412f, 0f),
            new Color(0.1647f, 0.1647f, 0.1647f),

            new Color(1f, 0f, 0.5961f),
            new Color(0.8235f, 0f, 0.4824f),
            new Color(0.498f, 0f, 0.2863f),
            new Color(0.051f, 0f, 1f),
            new Color(0f, 0f, 0.702f),
            new Color(0f, 0f, 0.2941f),
            new Color(0f, 1f, 0.8196f),
            new Color(0f, 0.8078f, 0.6431f),
            new Color(0f, 0.5098f, 0.3961f),
            new Color(1f, 0.9412f, 0f),
            new Color(0.8078f, 0.749f, 0f),
            new Color(0.502f, 0.4667f, 0f),
            new Color(0f, 0f, 0f),

            new Color(0.8549f, 0.6039f, 0.749f),
            new Color(0.502f, 0.3137f, 0.4157f),
            new Color(0.2941f, 0.0863f, 0.2039f),

            new Color(0.698f, 0.6863f, 0.8549f),
            new Color(0.3961f, 0.3843f, 0.5059f),
            new Color(0.2353f, 0.2157f, 0.2941f),

            new Color(0.5961f, 0.8549f, 0.8f),
            new Color(0.4118f, 0.6078f, 0.5725f),
            new Color(0.0863f, 0.298f, 0.2471f),

            new Color(0.749f, 0.7373f, 0.5216f),
            new Color(0.5059f, 0.498f, 0.3451f),
            new Color(0.2902f, 0.2863f, 0.1765f),
        };

        /// <summary>
        /// These initial values apply only to nodes created with new. The fields that Clone copies
        /// take the source node's values instead.
        /// </summary>
        public string textValue = "Text";
        public int fontSize = 24;

        // Stick Node properties
        public float stickX;
        public float stickY;
        public float stickThreshold = 0.5f;
        public bool stickLimitToOneAxis = true;

        // Layout Node properties
        public float layoutWidthRatio = 5f;
        public Vector2 layoutPosition;
        public int layer = 50;
        public bool visible = true;
        public bool showOutlineInPlay;
        public int rigidbodyMode;
        public float layoutRotation;

        // Button Node properties
        public int buttonVisualType;
        public int buttonOutputType;
        public float buttonValue;

        // Stick Node properties
        public int stickVisualType;
        public int stickSignalMode;

        // Trigger Node properties
        public float triggerLastInput;
        /// <summary>
        /// Starts at -1 rather than 0. Clone does not copy this field, so a cloned node begins
        /// again at -1 whatever the source held.
        /// </summary>
        public int triggerCountdown = -1;

        // Counter Node properties
        public float counterValue;

        // Trigger Node properties
        public int triggerDelay;

        // Random Node properties
        public float randomLastValue;
        public bool randomInitialized;

        // Counter Node properties
        public int counterType;
        public float counterMin;
        /// <summary>
        /// With counterMin at 0, a new node starts with the range 0 to 10. Nothing in this class
        /// keeps counterMin below counterMax.
        /// </summary>
        public float counterMax = 10f;

        // Int Node properties
        public int intType;

        // Compare Node properties
        public int compareMode;

        // Contact Node properties
        public int contactTargetType;
        public int contactShapeType;
        public float contactValue;
        public string contactTargetTag = "";

        // Tag Node properties
        public string objectTag = "";

        /// <summary>
        /// Being const, the value is embedded at every use site. Because it begins with the U+0001
        /// control character, it can only equal a tag string that also begins with that character.
        /// </summary>
        public const string DestroyedByAll = "\u0001ALL";
        /// <summary>
        /// Three separate tag slots, all copied by Clone. An empty string is the default for each
        /// slot.
        /// </summary>
        public string destroyedByTag = "";
        public string destroyedByTag2 = "";
        public string destroyedByTag3 = "";

        public bool dynamicsEnabled = true;
        public float rotateAngle;
        public int orientationMode;

        public int coordMode = 1;
        public int settingFps = 60;
        public string keyboardKeys = "";
        public int stopButtonColorIndex;
        public float characterMoveSpeed = 600f;
        public float characterJumpPower = 2200f;

        // Texture Node properties
        public int[] texturePixels;

        public bool textureFlip;
        /// <summary>
        /// Defaults to 1 rather than 0. Clone copies it.
        /// </summary>
        public int velocityFrames = 1;

        // Shot Node properties
        public int shotLastFrameCount;
        /// <summary>
        /// shotLastFrameCount above is not copied by Clone, so a copy starts it at 0. The shot
        /// settings from here down are all copied.
        /// </summary>
        public int bulletCount = 5;
        public int shotShapeType;
        public int shootInterval = 10;
        public float shootSpeed = 2000f;
        public int bulletSize = 50;
        public int bulletColorIndex;

        // Get Node properties
        public string getTargetNodeId = "";
        public int getCoordMode;

        // Sound Node properties
        public float soundLastTrigger;
        public bool soundShouldPlay;
        public int soundNoteIndex;
        public float soundVolume = 10f;

        // TouchScreen Node properties
        public float touchScreenX;
        /// <summary>
        /// Neither this field, touchScreenX above, nor touchSignal below is copied by Clone, so a
        /// cloned node starts all three at zero.
        /// </summary>
        public float touchScreenY;
        public float touchSignal;

        // Variable Node properties
        public float varStoredValue;
        public float varInitValue;

        // Array Node properties
        public float[] arrayValues = new float[64];
        /// <summary>
        /// Unlike arrayValues, which starts as a 64-element array, this field starts null. Clone
        /// keeps that distinction and duplicates it only when it is present.
        /// </summary>
        public float[] arrayInitValues;

        // Break Node properties
        public int breakEffectType;
        public float breakSignalValue;
        public string breakTargetTag = "";

        public int stickKeyMode;
        public int stickCntlMode;
        public int buttonCntlMode;

        // Hide Node properties
        public bool hideOnPC;

        public int objectStyle;
        public bool isNull;

        /// <summary>
        /// Defaults to 1 while the other physics settings below start at 0, except settingFriction
        /// at 0.4.
        /// </summary>
        public float gravityValue = 1f;

        public float settingBounciness;
        public float settingFriction = 0.4f;
        public float settingDrag;

        public string parentNodeId = "";
        /// <summary>
        /// Initialized to an empty list rather than null. Clone also never produces null here,
        /// falling back to a new empty list.
        /// </summary>
        public List<string> textureParentIds = new List<string>();
        public Vector2 parentOffset = Vector2.zero;

        /// <summary>
        /// Builds the copy by naming each field in an object initializer. Value types, including
        /// Vector2, are copied by value. Strings are shared, which is harmless since they are
        /// immutable. Arrays and textureParentIds are duplicated, so later edits to either node do
        /// not reach the other. Any field left out of the initializer gets its declared default
        /// instead of the source's value; examples are triggerCountdown, shotLastFrameCount and the
        /// touch-screen values. A new field therefore has to be added here to carry over to copies.
        /// </summary>
        public NodeData Clone()
        {
            // When null, arrayValues falls back to a fresh 64-element array, matching its
            // initializer. arrayInitValues and texturePixels stay null, and textureParentIds
            // becomes an empty list. Array.Clone is shallow, but the elements are floats and ints,
            // so each copied array is fully independent of the source.
            return new NodeData
            {
                id = this.id,
                type = this.type,
                position = this.position,
                constValue = this.constValue,
                textValue = this.textValue,
                fontSize = this.fontSize,
                textColorIndex = this.textColorIndex,
                breakColorIndex = this.breakColorIndex,
                stickX = this.stickX,
                stickY = this.stickY,
                layoutWidthRatio = this.layoutWidthRatio,
                layoutPosition = this.layoutPosition,
                showOutlineInPlay = this.showOutlineInPlay,
                rigidbodyMode = this.rigidbodyMode,
                layoutRotation = this.layoutRotation,
                buttonVisualType = this.buttonVisualType,
                buttonOutputType = this.buttonOutputType,
                buttonValue = this.buttonValue,
                stickVisualType = this.stickVisualType,
                stickSignalMode = this.stickSignalMode,
                stickThreshold = this.stickThreshold,
                stickLimitToOneAxis = this.stickLimitToOneAxis,
                triggerLastInput = this.triggerLastInput,
                counterValue = this.counterValue,
                triggerDelay = this.triggerDelay,
                randomLastValue = this.randomLastValue,
                randomInitialized = this.randomInitialized,
                counterType = this.counterType,
                counterMin = this.counterMin,
                counterMax = this.counterMax,
                intType = this.intType,
                compareMode = this.compareMode,
                contactTargetType = this.contactTargetType,
                contactShapeType = this.contactShapeType,
                contactValue = this.contactValue,
                rotateAngle = this.rotateAngle,
                dynamicsEnabled = this.dynamicsEnabled,
                coordMode = this.coordMode,
                getTargetNodeId = this.getTargetNodeId,
                getCoordMode = this.getCoordMode,
                bulletCount = this.bulletCount,
                shootInterval = this.shootInterval,
                shootSpeed = this.shootSpeed,
                shotShapeType = this.shotShapeType,
                bulletSize = this.bulletSize,
                bulletColorIndex = this.bulletColorIndex,
                soundLastTrigger = this.soundLastTrigger,
                soundShouldPlay = this.soundShouldPlay,
                soundNoteIndex = this.soundNoteIndex,
                soundVolume = this.soundVolume,
                varStoredValue = this.varStoredValue,
                varInitValue = this.varInitValue,
                arrayValues = this.arrayValues != null ? (float[])this.arrayValues.Clone() : new float[64],
                arrayInitValues = this.arrayInitValues != null ? (float[])this.arrayInitValues.Clone() : null,
                parentNodeId = this.parentNodeId,
                textureParentIds = this.textureParentIds != null ? new List<string>(this.textureParentIds) : new List<string>(),
                parentOffset = this.parentOffset,
                orientationMode = this.orientationMode,
                settingFps = this.settingFps,
                stopButtonColorIndex = this.stopButtonColorIndex,
                keyboardKeys = this.keyboardKeys,
                characterMoveSpeed = this.characterMoveSpeed,
                characterJumpPower = this.characterJumpPower,
                texturePixels = this.texturePixels != null ? (int[])this.texturePixels.Clone() : null,
                contactTargetTag = this.contactTargetTag,
                objectTag = this.objectTag,
                destroyedByTag = this.destroyedByTag,
                destroyedByTag2 = this.destroyedByTag2,
                destroyedByTag3 = this.destroyedByTag3,
                textureFlip = this.textureFlip,
                velocityFrames = this.velocityFrames,
                breakEffectType = this.breakEffectType,
                breakSignalValue = this.breakSignalValue,
                breakTargetTag = this.breakTargetTag,
                stickKeyMode = this.stickKeyMode,
                stickCntlMode = this.stickCntlMode,
                buttonCntlMode = this.buttonCntlMode,
                hideOnPC = this.hideOnPC,
                objectStyle = this.objectStyle,
                isNull = this.isNull,
                gravityValue = this.gravityValue,
                settingFriction = this.settingFriction,
                settingBounciness = this.settingBounciness,
                settingDrag = this.settingDrag,
                layer = this.layer,
                visible = this.visible
            };
        }
    }

    /// <summary>
    /// A directed link from one node's output port to another node's input port, named by node id
    /// string and integer port index. Nothing in this class checks that the ids exist among a
    /// document's nodes or that the indexes are in range.
    /// </summary>
    [Serializable]
    public class ConnectionData
    {
        public string outputNodeId;
        public int outputPortIndex;
        public string inputNodeId;
        public int inputPortIndex;

        /// <summary>
        /// Every field is a string or an int, so this memberwise copy already shares nothing
        /// mutable with the source.
        /// </summary>
        public ConnectionData Clone()
        {
            return new ConnectionData
            {
                outputNodeId = this.outputNodeId,
                outputPortIndex = this.outputPortIndex,
                inputNodeId = this.inputNodeId,
                inputPortIndex = this.inputPortIndex
            };
        }

        /// <summary>
        /// This overload takes a ConnectionData and does not override object.Equals. Calls made
        /// through object, and default comparers such as List.Contains, therefore still compare
        /// references. Value comparison happens only when this method is called directly.
        /// </summary>
        public bool Equals(ConnectionData other)
        {
            // A null argument gives false. Passing the same instance reaches the field comparison
            // and gives true.
            if (other == null)
            {
                return false;
            }

            // String == compares contents, so two connections built from different string
            // instances with the same text match, and two null ids also count as equal. For
            // example, A port 0 to B port 1 equals another A port 0 to B port 1. A port 0 to B
            // port 2 does not, and neither does the reverse link B port 0 to A port 1.
            return outputNodeId == other.outputNodeId &&
                   outputPortIndex == other.outputPortIndex &&
                   inputNodeId == other.inputNodeId &&
                   inputPortIndex == other.inputPortIndex;
        }
    }

    /// <summary>
    /// The root container saved and copied as a unit. Connections refer into nodes only through
    /// their id strings.
    /// </summary>
    [Serializable]
    public class NodegramDocument
    {
        public List<NodeData> nodes = new List<NodeData>();
        public List<ConnectionData> connections = new List<ConnectionData>();
        /// <summary>
        /// A free-standing list of tag strings. Nothing here ties it to the tag fields on
        /// individual nodes.
        /// </summary>
        public List<string> tags = new List<string>();

        /// <summary>
        /// Produces a copy whose nodes, connections and tag list are all new objects, so changes to
        /// the copy never alter this document. The nodes and connections lists must be non-null:
        /// the foreach loops throw NullReferenceException otherwise.
        /// </summary>
        public NodegramDocument Clone()
        {
            var copy = new NodegramDocument();
            foreach (var node in this.nodes)
            {
                // Nodes are added in source order, so positions in the list match the original.
                // Ids stay the same, so the cloned connections still point at the cloned nodes.
                copy.nodes.Add(node.Clone());
            }
            foreach (var conn in this.connections)
            {
                copy.connections.Add(conn.Clone());
            }
            // When tags is null, the copy keeps the empty list from its own field initializer
            // instead of null, so callers of the copy can iterate tags without a null check.
            if (this.tags != null)
            {
                copy.tags = new List<string>(this.tags);
            }
            return copy;
        }
    }
}
