/*
 * Builds and runs the node property dialog. SetupPropertyDialogUI creates every row, button and
 * check box once, all hidden, plus a colour palette grid, and wires each control to write its
 * value back into editingNodeData through ApplyPropertyEdit. ShowPropertyDialog opens the dialog
 * for one node. It chooses from the node's type which rows are active and copies the node's stored
 * values into their controls while isInitializingDialog blocks write-back. It then lists the shown
 * rows in display order in currentActiveRows, and UpdatePropertyDialogLayout stacks those rows
 * down the scroll content. The counter type and stick signal mode dropdowns call
 * ShowPropertyDialog again, because their values change which rows appear.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Nodegram
{
    public partial class NodegramMain : MonoBehaviour
    {
        /// <summary>
        /// Opens the dialog on nodeData in three passes. The first sets every group active or
        /// inactive from the node type. The second copies stored values into the visible controls.
        /// The third collects the visible rows with their heights for the layout. It is also
        /// re-entered from the counter type and stick signal mode handlers, so it must tolerate
        /// being called while the dialog is already open on the same node.
        /// </summary>
        public void ShowPropertyDialog(NodeData nodeData)
        {
            // Assigned before the propertyDialog null check, so the edited node changes even when
            // there is no dialog. Every write-back lambda made in SetupPropertyDialogUI reads this
            // field when it fires, not when it was built.
            editingNodeData = nodeData;
            UpdateSelectionOutlines();

            if (propertyDialog == null)
                return;

            propertyDialog.SetActive(true);
            // Setting a dropdown value or an input field's text can fire the control's listeners.
            // While this flag is true, ApplyPropertyEdit returns at once, so filling the controls
            // from nodeData never writes back into it or refreshes visuals. It is lowered only
            // after the layout and scroll reset at the end.
            isInitializingDialog = true;

            // Found by name among widthRatioGroup's children, where SetupPropertyDialogUI placed
            // the OUTLINE check row. It is null when widthRatioGroup itself is missing.
            Transform outlineToggle = (widthRatioGroup != null) ? widthRatioGroup.transform.Find("OutlineToggle") : null;

            // Each flag below decides one row or group. Most depend on the type alone. A few also
            // read a stored value: the stick threshold rows need stickSignalMode 1, and the
            // counter min and max rows need a counterType other than 0.
            NodeType type = nodeData.type;
            bool showRectNull = type == NodeType.Rect;
            bool showSetting = type == NodeType.Setting;
            // Const, Random, Var and Text share the single VALUE field. Its content type and the
            // NodeData field it shows are chosen per type further down.
            bool showPropertyInput = (type == NodeType.Const || type == NodeType.Random || type == NodeType.Var || type == NodeType.Text);
            bool showTextInput = type == NodeType.Text;
            // Rect, Character and Button share the WIDTH and HEIGHT rows, which show
            // layoutWidthRatio and fontSize.
            bool showSize = (type == NodeType.Rect || type == NodeType.Character || type == NodeType.Button);
            bool showWidthRatio = (type == NodeType.Text);
            bool showTextToggle = (type == NodeType.Text);
            // Only Rect and Circle get the body mode dropdown, which is filled by
            // UpdateRigidbodyModeDropdown rather than from a stored index here.
            bool showRigidbodyMode = type == NodeType.Rect || type == NodeType.Circle;
            // OnBreak is included, but its preview reads breakColorIndex while the other types
            // read textColorIndex.
            bool showColorSetting = type == NodeType.Rect || type == NodeType.Circle || type == NodeType.Button || type == NodeType.Stick || type == NodeType.Bg || type == NodeType.Character || type == NodeType.OnBreak;
            bool showButtonVisual = type == NodeType.Button;
            bool showButtonOutput = type == NodeType.Button;
            bool showStickVisual = type == NodeType.Stick;
            bool showStickSignalMode = type == NodeType.Stick;
            // Only the digital signal mode (index 1, "DIGITAL") shows the threshold and one-axis
            // rows. For example, stickSignalMode 0 on a Stick node hides both.
            bool showStickThreshold = (type == NodeType.Stick && nodeData.stickSignalMode == 1);
            bool showCompareMode = type == NodeType.Compare;
            bool showCounter = type == NodeType.Counter;
            // counterType 0 is the first counter type entry, FREE. FIXED (1) and LOOP (2) add the
            // MIN and MAX rows.
            bool showCounterMinMax = (type == NodeType.Counter && nodeData.counterType != 0);
            bool showTriggerDelay = type == NodeType.Trigger;
            bool showVelocityFrames = type == NodeType.Velocity;
            bool showIntType = type == NodeType.Int;
            bool showContactTarget = type == NodeType.Contact;
            // Rect, Circle, Character and Shot share both the tag rows and the first destroyed-by
            // row; the flag below uses the same four types.
            bool showObjectTag = (type == NodeType.Rect || type == NodeType.Circle || type == NodeType.Character || type == NodeType.Shot);
            bool showDestroyedBy = (type == NodeType.Rect || type == NodeType.Circle || type == NodeType.Character || type == NodeType.Shot);
            bool showDynamics = type == NodeType.Setting;
            bool showSettingDetailTog = type == NodeType.Setting;
            bool showVisibleCheckbox = (type == NodeType.Character);
            bool showCoordMode = (type == NodeType.Rect || type == NodeType.Circle);
            // The layer group is always hidden; the LAYER input row is governed by showLayerInput
            // instead.
            bool showLayerGroup = false;
            bool showLayerInput = (type == NodeType.Text || type == NodeType.Rect || type == NodeType.Circle || type == NodeType.Character);
            bool showObjectStyle = (type == NodeType.Rect || type == NodeType.Circle || type == NodeType.Shot);
            bool showSoundVolume = (type == NodeType.Sound);
            bool showKeyboardKeys = (type == NodeType.Keyboard);
            bool showSettingFps = (type == NodeType.Setting);
            bool showTexture = (type == NodeType.Texture);
            bool showArray = (type == NodeType.Array);
            // GetPos and GetRot share one coordinate mode dropdown, separate from the Rect/Circle
            // one.
            bool showGetCoordMode = (type == NodeType.GetPos || type == NodeType.GetRot);
            bool showBreakTargetTag = (type == NodeType.OnBreak);
            bool showBreakEffect = (type == NodeType.OnBreak);
            bool showStickKeyMode = (type == NodeType.Stick);
            bool showStickCntlMode = (type == NodeType.Stick);
            bool showButtonCntlMode = (type == NodeType.Button);
            // Stick and Button nodes both carry hideOnPC, shown through the same check row.
            bool showHideOnPC = (type == NodeType.Stick || type == NodeType.Button);

            // Every group is set active or inactive on each open, so rows left visible by the
            // previously edited node's type are hidden again. A group field that is null is
            // skipped.
            if (compareModeGroup != null)
                compareModeGroup.SetActive(showCompareMode);

            if (propertyInputFieldGroup != null)
            {
                propertyInputFieldGroup.SetActive(showPropertyInput);
                if (showPropertyInput && propertyInputField != null)
                {
                    // Const and Random both edit constValue, so they show the same number.
                    if (type == NodeType.Const || type == NodeType.Random)
                    {
                        propertyInputField.contentType = InputField.ContentType.DecimalNumber;
                        propertyInputField.text = nodeData.constValue.ToString();
                    }
                    else if (type == NodeType.Var)
                    {
                        propertyInputField.contentType = InputField.ContentType.DecimalNumber;
                        // A Var node shows its initial value, varInitValue, in the VALUE field.
                        propertyInputField.text = nodeData.varInitValue.ToString();
                    }
                    else if (type == NodeType.Text)
                    {
                        // Text allows any characters, so the content type is switched back to
                        // Standard after a numeric type may have set DecimalNumber.
                        propertyInputField.contentType = InputField.ContentType.Standard;
                        propertyInputField.text = nodeData.textValue;
                    }
                }
            }

            if (rectNullGroup != null)
                rectNullGroup.SetActive(showRectNull);

            // The check mark is the coloured square inside the NULL box; it is active exactly when
            // isNull is true.
            if (showRectNull && rectNullCheckMark != null)
                rectNullCheckMark.SetActive(nodeData.isNull);

            if (settingGravityGroup != null)
                settingGravityGroup.SetActive(showSetting);

            // Shown with at most two decimals: 9.81 shows as "9.81", 9.8123 as "9.81" and 10 as
            // "10". Only the text is rounded; the stored value changes only when the user ends an
            // edit.
            if (showSetting && settingGravityInputField != null)
                settingGravityInputField.text = nodeData.gravityValue.ToString("0.##");

            if (settingFrictionGroup != null)
                settingFrictionGroup.SetActive(showSetting);

            if (settingBouncinessGroup != null)
                settingBouncinessGroup.SetActive(showSetting);

            if (settingDragGroup != null)
                settingDragGroup.SetActive(showSetting);

            // Friction, bounciness and drag are filled together, each with the same two-decimal
            // format as gravity.
            if (showSetting)
            {
                if (settingFrictionInputField != null)
                    settingFrictionInputField.text = nodeData.settingFriction.ToString("0.##");
                if (settingBouncinessInputField != null)
                    settingBouncinessInputField.text = nodeData.settingBounciness.ToString("0.##");
                if (settingDragInputField != null)
                    settingDragInputField.text = nodeData.settingDrag.ToString("0.##");
            }

            // Trigger delay and velocity frames are whole-number fields, so their values are shown
            // with plain ToString.
            if (triggerDelayGroup != null)
            {
                triggerDelayGroup.SetActive(showTriggerDelay);
                if (showTriggerDelay && triggerDelayInputField != null)
                    triggerDelayInputField.text = nodeData.triggerDelay.ToString();
            }

            if (velocityFramesGroup != null)
            {
                velocityFramesGroup.SetActive(showVelocityFrames);
                if (showVelocityFrames && velocityFramesInputField != null)
                    velocityFramesInputField.text = nodeData.velocityFrames.ToString();
            }

            // The TYPE dropdown shows for every Counter node, but MIN and MAX only when the type
            // is not FREE.
            if (counterTypeGroup != null)
                counterTypeGroup.SetActive(showCounter);

            if (counterMinGroup != null)
                counterMinGroup.SetActive(showCounterMinMax);

            if (counterMaxGroup != null)
                counterMaxGroup.SetActive(showCounterMinMax);

            if (intTypeGroup != null)
                intTypeGroup.SetActive(showIntType);

            if (contactTargetGroup != null)
                contactTargetGroup.SetActive(showContactTarget);

            if (objectTagGroup != null)
                objectTagGroup.SetActive(showObjectTag);

            if (addTagButton != null)
                addTagButton.SetActive(showObjectTag);

            // For the four object types, the options of the first destroyed-by dropdown are
            // rebuilt from the current node on each open by PopulateDestroyedByDropdown, since
            // tags can change between opens.
            if (destroyedByGroup != null)
            {
                destroyedByGroup.SetActive(showDestroyedBy);
                if (showDestroyedBy)
                    PopulateDestroyedByDropdown(nodeData);
            }

            // Shot nodes add two further destroyed-by rows, which write destroyedByTag2 and
            // destroyedByTag3.
            bool showDestroyedByShot = (type == NodeType.Shot);
            if (destroyedByGroup2 != null)
                destroyedByGroup2.SetActive(showDestroyedByShot);

            if (destroyedByGroup3 != null)
                destroyedByGroup3.SetActive(showDestroyedByShot);

            // The contact shape and size rows follow the contact target flag, so all three appear
            // together for Contact nodes.
            if (contactShapeGroup != null)
                contactShapeGroup.SetActive(showContactTarget);

            if (contactSizeGroup != null)
                contactSizeGroup.SetActive(showContactTarget);

            // Orientation and the stop button colour are Setting-only rows, grouped under
            // showSettingDetailTog.
            if (orientationModeGroup != null)
                orientationModeGroup.SetActive(showSettingDetailTog);

            if (stopButtonColorButton != null)
                stopButtonColorButton.SetActive(showSettingDetailTog);

            if (dynamicsGroup != null)
                dynamicsGroup.SetActive(showDynamics);

            if (visibleGroup != null)
            {
                visibleGroup.SetActive(showVisibleCheckbox);
                if (showVisibleCheckbox && visibleCheckMark != null)
                    visibleCheckMark.SetActive(nodeData.visible);
            }

            if (hideOnPcGroup != null)
            {
                hideOnPcGroup.SetActive(showHideOnPC);
                if (showHideOnPC && hideOnPcCheckMark != null)
                    hideOnPcCheckMark.SetActive(nodeData.hideOnPC);
            }

            if (coordModeGroup != null)
                coordModeGroup.SetActive(showCoordMode);

            if (layerGroup != null)
                layerGroup.SetActive(showLayerGroup);

            if (layerInputGroup != null)
                layerInputGroup.SetActive(showLayerInput);

            if (rectWidthGroup != null)
                rectWidthGroup.SetActive(showSize);

            if (rectHeightGroup != null)
                rectHeightGroup.SetActive(showSize);

            // The SIZE row shows only for Text nodes and displays fontSize; the font size slider
            // is hidden below.
            if (sizeInputGroup != null)
                sizeInputGroup.SetActive(showTextInput);

            // All four shooting rows belong to Shot nodes only.
            bool showBulletCount = (type == NodeType.Shot);
            bool showShootInterval = (type == NodeType.Shot);
            bool showShootSpeed = (type == NodeType.Shot);
            bool showShotShape = (type == NodeType.Shot);

            if (bulletCountGroup != null)
                bulletCountGroup.SetActive(showBulletCount);

            if (shootIntervalGroup != null)
                shootIntervalGroup.SetActive(showShootInterval);

            if (shootSpeedGroup != null)
                shootSpeedGroup.SetActive(showShootSpeed);

            if (shotShapeGroup != null)
                shotShapeGroup.SetActive(showShotShape);

            if (soundVolumeGroup != null)
                soundVolumeGroup.SetActive(showSoundVolume);

            if (keyboardKeysGroup != null)
                keyboardKeysGroup.SetActive(showKeyboardKeys);

            // The key help text row appears alongside the KEYS field for Keyboard nodes.
            if (keyboardHelpGroup != null)
                keyboardHelpGroup.SetActive(showKeyboardKeys);

            if (settingFpsGroup != null)
                settingFpsGroup.SetActive(showSettingFps);

            // The EDIT TEXTURE button and the FLIP row are the Texture node's only rows besides
            // duplicate/delete.
            if (textureOpenButton != null)
                textureOpenButton.SetActive(showTexture);

            if (textureFlipGroup != null)
            {
                textureFlipGroup.SetActive(showTexture);
                if (showTexture && textureFlipCheckMark != null)
                    textureFlipCheckMark.SetActive(nodeData.textureFlip);
            }

            if (arrayValuesGroup != null)
            {
                arrayValuesGroup.SetActive(showArray);
                // The VALUES text is rebuilt from the node's array on each open by
                // PopulateArrayValues.
                if (showArray) PopulateArrayValues(nodeData);
            }

            if (arrayHelpGroup != null)
                arrayHelpGroup.SetActive(showArray);

            // The get-target group is always hidden.
            if (getTargetGroup != null)
                getTargetGroup.SetActive(false);

            if (getCoordModeGroup != null)
                getCoordModeGroup.SetActive(showGetCoordMode);

            if (breakTargetTagGroup != null)
            {
                breakTargetTagGroup.SetActive(showBreakTargetTag);
                // The target tag options are rebuilt on each open, like the destroyed-by list.
                if (showBreakTargetTag)
                    PopulateBreakTargetTagDropdown(nodeData);
            }

            if (breakEffectGroup != null)
            {
                breakEffectGroup.SetActive(showBreakEffect);
                if (showBreakEffect && breakEffectDropdown != null)
                {
                    // Dropdown values are assigned straight from the stored integers;
                    // StripArrowText is called after each value so the caption reflects the new
                    // selection.
                    breakEffectDropdown.value = nodeData.breakEffectType;
                    StripArrowText(breakEffectDropdown);
                }
            }

            if (stickKeyModeGroup != null)
            {
                stickKeyModeGroup.SetActive(showStickKeyMode);
                if (showStickKeyMode && stickKeyModeDropdown != null)
                {
                    stickKeyModeDropdown.value = nodeData.stickKeyMode;
                    StripArrowText(stickKeyModeDropdown);
                }
            }

            if (stickCntlModeGroup != null)
            {
                stickCntlModeGroup.SetActive(showStickCntlMode);
                if (showStickCntlMode && stickCntlModeDropdown != null)
                {
                    stickCntlModeDropdown.value = nodeData.stickCntlMode;
                    StripArrowText(stickCntlModeDropdown);
                }
            }

            if (buttonCntlModeGroup != null)
            {
                buttonCntlModeGroup.SetActive(showButtonCntlMode);
                if (showButtonCntlMode && buttonCntlModeDropdown != null)
                {
                    buttonCntlModeDropdown.value = nodeData.buttonCntlMode;
                    StripArrowText(buttonCntlModeDropdown);
                }
            }

            if (objectStyleGroup != null)
            {
                objectStyleGroup.SetActive(showObjectStyle);
                if (showObjectStyle && objectStyleDropdown != null)
                {
                    objectStyleDropdown.value = nodeData.objectStyle;
                    StripArrowText(objectStyleDropdown);
                }
            }

            // The counter type is assigned even when it is FREE, so the dropdown always reflects
            // the stored index.
            if (showCounter && counterTypeDropdown != null)
            {
                counterTypeDropdown.value = nodeData.counterType;
                StripArrowText(counterTypeDropdown);
            }

            // MIN and MAX are filled only when shown; both are float fields edited with decimal
            // input.
            if (showCounterMinMax)
            {
                if (counterMinInputField != null)
                    counterMinInputField.text = nodeData.counterMin.ToString();
                if (counterMaxInputField != null)
                    counterMaxInputField.text = nodeData.counterMax.ToString();
            }

            if (showIntType && intTypeDropdown != null)
            {
                intTypeDropdown.value = nodeData.intType;
                StripArrowText(intTypeDropdown);
            }

            if (showContactTarget)
            {
                // The target options are rebuilt from the current tags first;
                // PopulateContactTargetDropdown also selects the node's entry.
                PopulateContactTargetDropdown(nodeData);
                if (contactShapeDropdown != null) { contactShapeDropdown.value = nodeData.contactShapeType; StripArrowText(contactShapeDropdown); }

                {
                    if (contactSizeInputField != null)
                        contactSizeInputField.text = (nodeData.fontSize > 0 ? nodeData.fontSize : 100).ToString();
                }
            }


            // The tag options are rebuilt each open so newly added tags appear; both tag rows
            // share showObjectTag.
            if (showObjectTag) PopulateObjectTagDropdown(nodeData);

            if (showSettingDetailTog && orientationModeDropdown != null)
            {
                // Clamped to 0..1 because the dropdown has only LANDSCAPE and PORTRAIT. A stored 2
                // shows PORTRAIT and a stored -1 shows LANDSCAPE, without changing the node.
                orientationModeDropdown.value = Mathf.Clamp(nodeData.orientationMode, 0, 1);
                StripArrowText(orientationModeDropdown);
            }

            if (showDynamics && dynamicsCheckMark != null)
                dynamicsCheckMark.SetActive(nodeData.dynamicsEnabled);

            if (showCoordMode && coordModeDropdown != null)
            {
                coordModeDropdown.value = nodeData.coordMode;
                StripArrowText(coordModeDropdown);
            }

            // The layer is shown as an integer. Editing it also calls ReapplySortLayer, as wired
            // in SetupPropertyDialogUI.
            if (showLayerInput && layerInputField != null)
                layerInputField.text = nodeData.layer.ToString();

            if (showSize)
            {
                // Width is shown rounded to a whole number: 2.6 becomes "3". Mathf.RoundToInt
                // rounds halves to even, so 2.5 shows "2". HEIGHT reads fontSize.
                if (rectWidthInputField != null)
                    rectWidthInputField.text = Mathf.RoundToInt(nodeData.layoutWidthRatio).ToString();
                if (rectHeightInputField != null)
                    rectHeightInputField.text = nodeData.fontSize.ToString();
            }

            // Bullet count, shoot interval and shoot speed are each filled only for Shot nodes,
            // matching their shown rows.
            if (showBulletCount)
            {
                if (bulletCountInputField != null)
                    bulletCountInputField.text = nodeData.bulletCount.ToString();
            }

            if (showShootInterval)
            {
                if (shootIntervalInputField != null)
                    shootIntervalInputField.text = nodeData.shootInterval.ToString();
            }

            if (showShootSpeed)
            {
                if (shootSpeedInputField != null)
                    shootSpeedInputField.text = nodeData.shootSpeed.ToString();
            }

            if (showShotShape)
            {
                if (shotShapeDropdown != null)
                {
                    shotShapeDropdown.value = nodeData.shotShapeType;
                    StripArrowText(shotShapeDropdown);
                }
            }

            if (showSoundVolume && soundVolumeInputField != null)
                soundVolumeInputField.text = nodeData.soundVolume.ToString();

            if (showKeyboardKeys && keyboardKeysInputField != null)
                keyboardKeysInputField.text = nodeData.keyboardKeys;

            if (showSettingFps && settingFpsDropdown != null)
            {
                // Only a stored 30 selects the second entry ("30"). Any other value, such as 60 or
                // 0, shows "60".
                settingFpsDropdown.value = nodeData.settingFps == 30 ? 1 : 0;
                StripArrowText(settingFpsDropdown);
            }

            // The get-coordinate index is assigned directly; its entries are ABSOLUTE (0) and
            // RELATIVE (1).
            if (showGetCoordMode && getCoordModeDropdown != null)
                getCoordModeDropdown.value = nodeData.getCoordMode;

            // The font size slider and its label are always hidden; for Text nodes the size is
            // edited through sizeInputField.
            if (fontSizeSlider != null)
                fontSizeSlider.gameObject.SetActive(false);

            if (fontSizeLabel != null)
                fontSizeLabel.gameObject.SetActive(false);

            // The SIZE field shows fontSize as an integer text for Text nodes.
            if (showTextInput && sizeInputField != null)
                sizeInputField.text = nodeData.fontSize.ToString();

            if (widthRatioGroup != null)
            {
                widthRatioGroup.SetActive(showWidthRatio);
                if (showWidthRatio)
                {
                    if (type == NodeType.Button)
                    {
                        if (widthRatioInputField != null) widthRatioInputField.text = Mathf.RoundToInt(nodeData.layoutWidthRatio).ToString();
                        if (widthRatioLabel != null) widthRatioLabel.text = "WIDTH:";
                    }
                    else if (type == NodeType.Text)
                    {
                        // A Text node shows its ratio with one decimal, e.g. 1.04 as "1.0", and
                        // the row label is changed to match.
                        if (widthRatioInputField != null) widthRatioInputField.text = nodeData.layoutWidthRatio.ToString("0.0");
                        if (widthRatioLabel != null) widthRatioLabel.text = "WIDTH RATIO:";
                    }
                }
            }

            // The OUTLINE check shows only for Text. UpdateOutlineCheckMark sets the mark from the
            // node's stored outline state.
            if (outlineToggle != null)
            {
                outlineToggle.gameObject.SetActive(showTextToggle);
                if (showTextToggle)
                    UpdateOutlineCheckMark();
            }

            if (rigidbodyModeGroup != null)
            {
                rigidbodyModeGroup.SetActive(showRigidbodyMode);
                // Rect and Circle fill the body dropdown through UpdateRigidbodyModeDropdown,
                // which maps the stored mode to a dropdown index.
                if (showRigidbodyMode) UpdateRigidbodyModeDropdown();
            }

            if (colorSettingButton != null)
            {
                colorSettingButton.SetActive(showColorSetting);
                if (showColorSetting)
                {
                    if (colorSettingButtonPreview != null)
                    {
                        // OnBreak nodes keep their colour in breakColorIndex; every other colour
                        // type reads textColorIndex.
                        int currentColorIdx = (type == NodeType.OnBreak) ? nodeData.breakColorIndex : nodeData.textColorIndex;
                        // An index outside RGB8Colors, e.g. -1 or one past the end, shows white
                        // instead of throwing.
                        if (currentColorIdx >= 0 && currentColorIdx < NodeData.RGB8Colors.Length)
                            colorSettingButtonPreview.color = NodeData.RGB8Colors[currentColorIdx];
                        else
                            colorSettingButtonPreview.color = Color.white;
                    }
                }
            }

            if (stopButtonColorButton != null)
            {
                stopButtonColorButton.SetActive(showSettingDetailTog);
                if (showSettingDetailTog)
                {
                    if (stopButtonColorPreview != null)
                    {
                        // The stop button colour uses the same bounds check: a valid index picks
                        // its palette colour, anything else shows white.
                        int c = nodeData.stopButtonColorIndex;
                        if (c >= 0 && c < NodeData.RGB8Colors.Length)
                            stopButtonColorPreview.color = NodeData.RGB8Colors[c];
                        else
                            stopButtonColorPreview.color = Color.white;
                    }
                }
            }



            if (buttonVisualGroup != null)
                buttonVisualGroup.SetActive(showButtonVisual);

            if (buttonOutputGroup != null)
                buttonOutputGroup.SetActive(showButtonOutput);

            if (stickVisualGroup != null)
                stickVisualGroup.SetActive(showStickVisual);

            if (stickSignalModeGroup != null)
                stickSignalModeGroup.SetActive(showStickSignalMode);

            // The threshold and one-axis rows share showStickThreshold, so both need a Stick node
            // in digital mode.
            if (stickThresholdGroup != null)
                stickThresholdGroup.SetActive(showStickThreshold);

            if (stickLimitAxisGroup != null)
                stickLimitAxisGroup.SetActive(showStickThreshold);

            if (showButtonVisual && buttonVisualDropdown != null)
            {
                buttonVisualDropdown.value = nodeData.buttonVisualType;
                StripArrowText(buttonVisualDropdown);
            }

            if (showButtonOutput && buttonOutputDropdown != null)
            {
                buttonOutputDropdown.value = nodeData.buttonOutputType;
                StripArrowText(buttonOutputDropdown);
            }

            if (showStickVisual && stickVisualDropdown != null)
            {
                stickVisualDropdown.value = nodeData.stickVisualType;
                StripArrowText(stickVisualDropdown);
            }

            if (showStickSignalMode && stickSignalModeDropdown != null)
            {
                stickSignalModeDropdown.value = nodeData.stickSignalMode;
                StripArrowText(stickSignalModeDropdown);
            }

            if (showStickThreshold)
            {
                if (stickThresholdInputField != null)
                    stickThresholdInputField.text = Mathf.RoundToInt(nodeData.stickThreshold * 100f).ToString();
                if (stickLimitAxisCheckMark != null)
                    stickLimitAxisCheckMark.SetActive(nodeData.stickLimitToOneAxis);
            }

            if (showCompareMode && compareModeDropdown != null)
            {
                compareModeDropdown.value = nodeData.compareMode;
                StripArrowText(compareModeDropdown);
            }

            // Rows are collected in the order they will appear, top to bottom. Each entry carries
            // the row's height and the gap below it, which UpdatePropertyDialogLayout adds up.
            List<UIRow> activeRows = new List<UIRow>();

            // The VALUE row is 180 high, taller than the usual 120.
            if (showPropertyInput && propertyInputFieldGroup != null) activeRows.Add(new UIRow { go = propertyInputFieldGroup, height = 180, spacing = 30 });
            if (showTextInput && sizeInputGroup != null) activeRows.Add(new UIRow { go = sizeInputGroup, height = 120, spacing = 30 });
            // Tested against the type directly; this matches showArray.
            if (type == NodeType.Array && arrayValuesGroup != null) activeRows.Add(new UIRow { go = arrayValuesGroup, height = 120, spacing = 30 });
            if (type == NodeType.Array && arrayHelpGroup != null) activeRows.Add(new UIRow { go = arrayHelpGroup, height = 160, spacing = 30 });

            if (showSize)
            {
                if (rectWidthGroup != null) activeRows.Add(new UIRow { go = rectWidthGroup, height = 120, spacing = 30 });
                if (rectHeightGroup != null) activeRows.Add(new UIRow { go = rectHeightGroup, height = 120, spacing = 30 });
            }

            if (showWidthRatio && widthRatioGroup != null)
            {
                // With the OUTLINE check the group is 380 high, which leaves room for the 120-high
                // check row anchored along the group's bottom. Without it the group is 220 high.
                float ratioH = showTextToggle ? 380f : 220f;
                activeRows.Add(new UIRow { go = widthRatioGroup, isWidthRatioGroup = true, showOutline = showTextToggle, height = ratioH, spacing = 30 });
            }

            if (showCoordMode && coordModeGroup != null) activeRows.Add(new UIRow { go = coordModeGroup, height = 120, spacing = 30 });
            if (showObjectStyle && objectStyleGroup != null) activeRows.Add(new UIRow { go = objectStyleGroup, height = 120, spacing = 30 });
            if (showButtonVisual && buttonVisualGroup != null) activeRows.Add(new UIRow { go = buttonVisualGroup, height = 120, spacing = 30 });
            if (showStickVisual && stickVisualGroup != null) activeRows.Add(new UIRow { go = stickVisualGroup, height = 120, spacing = 30 });
            if (showTexture && textureOpenButton != null) activeRows.Add(new UIRow { go = textureOpenButton, height = 120, spacing = 30 });
            if (showTexture && textureFlipGroup != null) activeRows.Add(new UIRow { go = textureFlipGroup, height = 120, spacing = 30 });
            if (showColorSetting && colorSettingButton != null) activeRows.Add(new UIRow { go = colorSettingButton, height = 120, spacing = 30 });
            if (showVisibleCheckbox && visibleGroup != null) activeRows.Add(new UIRow { go = visibleGroup, height = 120, spacing = 30 });
            if (showButtonOutput && buttonOutputGroup != null) activeRows.Add(new UIRow { go = buttonOutputGroup, height=120, spacing = 30 });
            if (showButtonCntlMode && buttonCntlModeGroup != null) activeRows.Add(new UIRow { go = buttonCntlModeGroup, height = 120, spacing = 30 });
            if (showStickSignalMode && stickSignalModeGroup != null) activeRows.Add(new UIRow { go = stickSignalModeGroup, height=120, spacing = 30 });
            // The threshold row is 160 high and the one-axis row 120, both added only in digital
            // signal mode.
            if (showStickThreshold)
            {
                if (stickThresholdGroup != null) activeRows.Add(new UIRow { go = stickThresholdGroup, height = 160, spacing = 30 });
                if (stickLimitAxisGroup != null) activeRows.Add(new UIRow { go = stickLimitAxisGroup, height = 120, spacing = 30 });
            }
            if (showStickKeyMode && stickKeyModeGroup != null) activeRows.Add(new UIRow { go = stickKeyModeGroup, height = 120, spacing = 30 });
            if (showStickCntlMode && stickCntlModeGroup != null) activeRows.Add(new UIRow { go = stickCntlModeGroup, height = 120, spacing = 30 });
            if (showHideOnPC && hideOnPcGroup != null) activeRows.Add(new UIRow { go = hideOnPcGroup, height = 120, spacing = 30 });
            if (showCompareMode && compareModeGroup != null) activeRows.Add(new UIRow { go = compareModeGroup, height= 120, spacing = 30 });
            if (showTriggerDelay && triggerDelayGroup != null) activeRows.Add(new UIRow { go = triggerDelayGroup, height = 120, spacing = 30 });
            if (showVelocityFrames && velocityFramesGroup != null) activeRows.Add(new UIRow { go = velocityFramesGroup, height = 120, spacing = 30 });
            if (showCounter && counterTypeGroup != null) activeRows.Add(new UIRow { go = counterTypeGroup, height = 120, spacing = 30 });
            // The MIN and MAX rows follow TYPE directly, so they appear under it.
            if (showCounterMinMax)
            {
                if (counterMinGroup != null) activeRows.Add(new UIRow { go = counterMinGroup, height = 120, spacing = 30 });
                if (counterMaxGroup != null) activeRows.Add(new UIRow { go = counterMaxGroup, height = 120, spacing = 30 });
            }
            if (showIntType && intTypeGroup != null) activeRows.Add(new UIRow { go = intTypeGroup, height = 120, spacing = 30 });

            // The contact size row is 160 high; target and shape are 120.
            if (showContactTarget)
            {
                if (contactTargetGroup != null) activeRows.Add(new UIRow { go = contactTargetGroup, height = 120, spacing = 30 });
                if (contactShapeGroup != null) activeRows.Add(new UIRow { go = contactShapeGroup, height = 120, spacing = 30 });
                if (contactSizeGroup != null) activeRows.Add(new UIRow { go = contactSizeGroup, height = 160, spacing = 30 });

            }


            if (showObjectTag)
            {
                if (objectTagGroup != null) activeRows.Add(new UIRow { go = objectTagGroup, height = 120, spacing = 30 });
                if (addTagButton != null) activeRows.Add(new UIRow { go = addTagButton, height = 120, spacing = 30 });
            }

            if (showDestroyedBy && destroyedByGroup != null) activeRows.Add(new UIRow { go = destroyedByGroup, height = 120, spacing = 30 });
            if (showDestroyedByShot && destroyedByGroup2 != null) activeRows.Add(new UIRow { go = destroyedByGroup2, height = 120, spacing = 30 });
            if (showDestroyedByShot && destroyedByGroup3 != null) activeRows.Add(new UIRow { go = destroyedByGroup3, height = 120, spacing = 30 });

            // The NULL check row for Rect nodes is placed after the destroyed-by rows.
            if (showRectNull && rectNullGroup != null) activeRows.Add(new UIRow { go = rectNullGroup, height = 120, spacing = 30 });

            if (showSettingDetailTog)
            {
                if (orientationModeGroup != null) activeRows.Add(new UIRow { go = orientationModeGroup, height = 120, spacing = 30 });
            }

            if (showSettingFps && settingFpsGroup != null) activeRows.Add(new UIRow { go = settingFpsGroup, height = 120, spacing = 30 });
            if (showDynamics && dynamicsGroup != null) activeRows.Add(new UIRow { go = dynamicsGroup, height = 120, spacing = 30 });

            // The physics value rows come after orientation, FPS and dynamics, then the stop
            // button colour row follows.
            if (showSetting)
            {
                if (settingGravityGroup != null) activeRows.Add(new UIRow { go = settingGravityGroup, height = 120, spacing = 30 });
                if (settingFrictionGroup != null) activeRows.Add(new UIRow { go = settingFrictionGroup, height = 120, spacing = 30 });
                if (settingBouncinessGroup != null) activeRows.Add(new UIRow { go = settingBouncinessGroup, height = 120, spacing = 30 });
                if (settingDragGroup != null) activeRows.Add(new UIRow { go = settingDragGroup, height = 120, spacing = 30 });
            }

            if (showSettingDetailTog && stopButtonColorButton != null) activeRows.Add(new UIRow { go = stopButtonColorButton, height = 120, spacing = 30 });

            if (showRigidbodyMode && rigidbodyModeGroup != null) activeRows.Add(new UIRow { go = rigidbodyModeGroup, height = 120, spacing = 30 });

            if (showBulletCount && bulletCountGroup != null) activeRows.Add(new UIRow { go = bulletCountGroup, height = 120, spacing = 30 });
            if (showShootInterval && shootIntervalGroup != null) activeRows.Add(new UIRow { go = shootIntervalGroup, height = 120, spacing = 30 });
            if (showShootSpeed && shootSpeedGroup != null) activeRows.Add(new UIRow { go = shootSpeedGroup, height = 120, spacing = 30 });
            if (showShotShape && shotShapeGroup != null) activeRows.Add(new UIRow { go = shotShapeGroup, height = 120, spacing = 30 });

            if (showSoundVolume && soundVolumeGroup != null) activeRows.Add(new UIRow { go = soundVolumeGroup, height = 120, spacing = 30 });
            if (showKeyboardKeys && keyboardKeysGroup != null) activeRows.Add(new UIRow { go = keyboardKeysGroup, height = 120, spacing = 30 });
            // The key help row is 320 high to hold its three lines of text.
            if (showKeyboardKeys && keyboardHelpGroup != null) activeRows.Add(new UIRow { go = keyboardHelpGroup, height = 320, spacing = 30 });

            if (showGetCoordMode && getCoordModeGroup != null) activeRows.Add(new UIRow { go = getCoordModeGroup, height = 120, spacing = 30 });
            if (showBreakTargetTag && breakTargetTagGroup != null) activeRows.Add(new UIRow { go = breakTargetTagGroup, height=120, spacing = 30 });
            if (showBreakEffect && breakEffectGroup != null) activeRows.Add(new UIRow { go = breakEffectGroup, height = 120, spacing = 30 });

            if (showLayerInput && layerInputGroup != null) activeRows.Add(new UIRow { go = layerInputGroup, height = 120, spacing = 30 });
            // The duplicate/delete row is always the last row, for every node type, whenever it
            // exists.
            if (dupDelGroup != null) activeRows.Add(new UIRow { go = dupDelGroup, height = 120, spacing = 30 });

            // Kept in a field so UpdatePropertyDialogLayout can place rows again without
            // rebuilding the list.
            currentActiveRows = activeRows;
            UpdatePropertyDialogLayout();


            // The first ScrollRect under the dialog is the PropertyScroll created in
            // SetupPropertyDialogUI.
            ScrollRect scroll = propertyDialog.GetComponentInChildren<ScrollRect>();
            if (scroll != null)
            {
                // A normalized vertical position of 1 is the top, so each open starts scrolled to
                // the first row.
                scroll.verticalNormalizedPosition = 1f;
            }

            // Only from here on do control listeners write back through ApplyPropertyEdit.
            isInitializingDialog = false;
        }

        /// <summary>
        /// Controls start this far from the row's right edge; the label takes the rest of the row.
        /// </summary>
        private const float PropertyControlWidth = 560f;

        /// <summary>
        /// Builds the property dialog and the colour palette, both hidden. Every row that
        /// ShowPropertyDialog fills is made here by one of the row builders below, each control
        /// writing back the NodeData field that ShowPropertyDialog fills it from;
        /// UpdatePropertyDialogLayout places the rows when the dialog opens.
        /// </summary>
        void SetupPropertyDialogUI()
        {
            // Without a main canvas, the dialog is parented to this component's own transform.
            Transform parent = mainCanvas != null ? mainCanvas.transform : transform;
            propertyDialog = CreateFullScreenPanel("PropertyDialog", parent);
            propertyDialog.GetComponent<Image>().color = new Color(0.10f, 0.10f, 0.12f, 0.96f);

            // The scroll view is the first ScrollRect under the dialog, as ShowPropertyDialog
            // expects; the dropdown templates below it are inactive.
            GameObject scrollObj = new GameObject("PropertyScroll", typeof(RectTransform), typeof(Image), typeof(ScrollRect), typeof(RectMask2D));
            scrollObj.transform.SetParent(propertyDialog.transform, false);
            // The 170-unit top offset keeps the band above the separator line (164 to 168 units
            // below the top) clear for the 160-unit close button.
            StretchToParent(scrollObj.GetComponent<RectTransform>(), new RectOffset(0, 0, 170, 0));
            scrollObj.GetComponent<Image>().color = Color.clear;
            GameObject contentObj = new GameObject("Content", typeof(RectTransform));
            contentObj.transform.SetParent(scrollObj.transform, false);
            RectTransform contentRt = contentObj.GetComponent<RectTransform>();
            // The content hangs from its top centre, so setting its height in sizeDelta grows it
            // downward only, and rows can be placed with negative y offsets from the top.
            contentRt.anchorMin = contentRt.anchorMax = contentRt.pivot = new Vector2(0.5f, 1f);
            ScrollRect scroll = scrollObj.GetComponent<ScrollRect>();
            scroll.content = contentRt;
            scroll.horizontal = false;
            // Clamped movement stops the content at its ends, with no elastic overscroll.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            // Every row builder below parents its row here.
            propertyScrollContent = contentObj.transform;

            separatorLine = new GameObject("SeparatorLine", typeof(RectTransform), typeof(Image));
            separatorLine.transform.SetParent(propertyDialog.transform, false);
            RectTransform lineRt = separatorLine.GetComponent<RectTransform>();
            lineRt.anchorMin = new Vector2(0f, 1f);
            lineRt.anchorMax = Vector2.one;
            // A 4-unit line stretched across the full width, 164 to 168 units below the top edge.
            lineRt.offsetMin = new Vector2(0f, -168f);
            lineRt.offsetMax = new Vector2(0f, -164f);
            separatorLine.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0.3f);
            // With raycasting off, the line cannot take taps meant for controls behind it.
            separatorLine.GetComponent<Image>().raycastTarget = false;

            // The close button submits the dialog rather than just hiding it; per
            // ApplyPropertyEdit's note, the undo snapshot is taken on submit.
            closeButton = CreatePropertyButton(propertyDialog.transform, "CloseButton", "\u00D7", new Color(0.75f, 0.15f, 0.15f), SubmitPropertyDialog);
            RectTransform closeRt = closeButton.GetComponent<RectTransform>();
            // Anchored and pivoted at the top-right corner, so the 160-square button sits flush in
            // that corner above the separator.
            closeRt.anchorMin = closeRt.anchorMax = closeRt.pivot = Vector2.one;
            closeRt.sizeDelta = new Vector2(160f, 160f);
            closeButton.GetComponentInChildren<Text>().fontSize = 125;

            propertyInputFieldGroup = CreateInputRow("PropertyInputFieldGroup", "VALUE:", out propertyInputField, OnPropertyInputFieldChanged);
            // The parsed size goes to OnFontSizeSliderChanged. Text that does not parse passes 0,
            // the value TryParse leaves on failure.
            sizeInputGroup = CreateInputRow("SizeInputGroup", "SIZE:", out sizeInputField, text => { float.TryParse(text, out float size); OnFontSizeSliderChanged(size); }, InputField.ContentType.DecimalNumber);
            widthRatioGroup = CreateInputRow("WidthRatioGroup", "WIDTH RATIO:", out widthRatioInputField, text => { float.TryParse(text, out float ratio); OnWidthRatioSliderChanged(ratio); }, InputField.ContentType.DecimalNumber);
            // Kept so ShowPropertyDialog can change the label text per node type.
            widthRatioLabel = widthRatioGroup.transform.Find("Label").GetComponent<Text>();
            // The second cell of the width ratio group: the outline check, along its bottom.
            RectTransform outlineRt = CreateCheckRow(widthRatioGroup.transform, "OutlineToggle", "OUTLINE:", out outlineCheckMark, TogglePlayOutline).GetComponent<RectTransform>();
            outlineRt.anchorMin = Vector2.zero;
            outlineRt.anchorMax = new Vector2(1f, 0f);
            outlineRt.pivot = new Vector2(0.5f, 0f);
            outlineRt.sizeDelta = new Vector2(0f, 120f);
            // Each numeric row parses straight into its NodeData field with TryParse. Text that
            // does not parse, such as an empty field, writes 0, because TryParse sets its out
            // value to the default on failure.
            rectWidthGroup = CreateInputRow("RectWidthGroup", "WIDTH:", out rectWidthInputField, text => float.TryParse(text, out editingNodeData.layoutWidthRatio), InputField.ContentType.DecimalNumber);
            // HEIGHT is stored in fontSize, the same field that the contact SIZE row and the Text
            // SIZE row use.
            rectHeightGroup = CreateInputRow("RectHeightGroup", "HEIGHT:", out rectHeightInputField, text => int.TryParse(text, out editingNodeData.fontSize), InputField.ContentType.IntegerNumber);
            // After the layer is stored, ReapplySortLayer runs so the new layer takes effect.
            layerInputGroup = CreateInputRow("LayerInputGroup", "LAYER:", out layerInputField, text => { int.TryParse(text, out editingNodeData.layer); ReapplySortLayer(); }, InputField.ContentType.IntegerNumber);
            settingGravityGroup = CreateInputRow("SettingGravityGroup", "GRAVITY:", out settingGravityInputField, text => float.TryParse(text, out editingNodeData.gravityValue), InputField.ContentType.DecimalNumber);
            settingFrictionGroup = CreateInputRow("SettingFrictionGroup", "FRICTION:", out settingFrictionInputField, text => float.TryParse(text, out editingNodeData.settingFriction), InputField.ContentType.DecimalNumber);
            settingBouncinessGroup = CreateInputRow("SettingBouncinessGroup", "BOUNCINESS:", out settingBouncinessInputField, text => float.TryParse(text, out editingNodeData.settingBounciness), InputField.ContentType.DecimalNumber);
            settingDragGroup = CreateInputRow("SettingDragGroup", "DRAG:", out settingDragInputField, text => float.TryParse(text, out editingNodeData.settingDrag), InputField.ContentType.DecimalNumber);
            triggerDelayGroup = CreateInputRow("TriggerDelayGroup", "DELAY:", out triggerDelayInputField, text => int.TryParse(text, out editingNodeData.triggerDelay), InputField.ContentType.IntegerNumber);
            velocityFramesGroup = CreateInputRow("VelocityFramesGroup", "FRAMES:", out velocityFramesInputField, text => int.TryParse(text, out editingNodeData.velocityFrames), InputField.ContentType.IntegerNumber);
            counterMinGroup = CreateInputRow("CounterMinGroup", "MIN:", out counterMinInputField, text => float.TryParse(text, out editingNodeData.counterMin), InputField.ContentType.DecimalNumber);
            counterMaxGroup = CreateInputRow("CounterMaxGroup", "MAX:", out counterMaxInputField, text => float.TryParse(text, out editingNodeData.counterMax), InputField.ContentType.DecimalNumber);
            contactSizeGroup = CreateInputRow("ContactSizeGroup", "SIZE:", out contactSizeInputField, text => int.TryParse(text, out editingNodeData.fontSize), InputField.ContentType.IntegerNumber);
            bulletCountGroup = CreateInputRow("BulletCountGroup", "BULLETS:", out bulletCountInputField, text => int.TryParse(text, out editingNodeData.bulletCount), InputField.ContentType.IntegerNumber);
            shootIntervalGroup = CreateInputRow("ShootIntervalGroup", "INTERVAL:", out shootIntervalInputField, text => int.TryParse(text, out editingNodeData.shootInterval), InputField.ContentType.IntegerNumber);
            shootSpeedGroup = CreateInputRow("ShootSpeedGroup", "SPEED:", out shootSpeedInputField, text => float.TryParse(text, out editingNodeData.shootSpeed), InputField.ContentType.DecimalNumber);
            soundVolumeGroup = CreateInputRow("SoundVolumeGroup", "VOLUME:", out soundVolumeInputField, text => float.TryParse(text, out editingNodeData.soundVolume), InputField.ContentType.DecimalNumber);
            // Keys are stored as typed, with no parsing; the escape forms are described in the key
            // help row.
            keyboardKeysGroup = CreateInputRow("KeyboardKeysGroup", "KEYS:", out keyboardKeysInputField, text => editingNodeData.keyboardKeys = text);
            // Shown in percent, stored as a fraction.
            stickThresholdGroup = CreateInputRow("StickThresholdGroup", "THRESHOLD %:", out stickThresholdInputField, text => { float.TryParse(text, out float percent); editingNodeData.stickThreshold = percent / 100f; }, InputField.ContentType.DecimalNumber);
            // Comma separated, read back as NodegramYaml reads "av".
            arrayValuesGroup = CreateInputRow("ArrayValuesGroup", "VALUES:", out arrayValuesInputField, text => editingNodeData.arrayInitValues = Array.ConvertAll(text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), part => float.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : 0f));

            // The selected index is stored directly: 0 is "==", 1 is ">", and so on to 5, "<=".
            compareModeGroup = CreateDropdownRow("CompareModeGroup", "MODE:", new[] { "==", ">", "<", "!=", ">=", "<=" }, out compareModeDropdown, index => editingNodeData.compareMode = index);
            // The counter type and the stick signal mode show or hide rows, so the dialog refills.
            counterTypeGroup = CreateDropdownRow("CounterTypeGroup", "TYPE:", new[] { "FREE", "FIXED", "LOOP" }, out counterTypeDropdown, index => { editingNodeData.counterType = index; ShowPropertyDialog(editingNodeData); });
            // Changing the signal mode reopens the dialog, which shows or hides the threshold
            // rows. For example, DIGITAL (1) adds them.
            stickSignalModeGroup = CreateDropdownRow("StickSignalModeGroup", "SIGNAL:", new[] { "ANALOG", "DIGITAL" }, out stickSignalModeDropdown, index => { editingNodeData.stickSignalMode = index; ShowPropertyDialog(editingNodeData); });
            intTypeGroup = CreateDropdownRow("IntTypeGroup", "ROUNDING:", new[] { "TRUNCATE", "FLOOR" }, out intTypeDropdown, index => editingNodeData.intType = index);
            // Entries as PopulateContactTargetDropdown lists them: five fixed types, then the tags (type 5).
            contactTargetGroup = CreateDropdownRow("ContactTargetGroup", "TARGET:", null, out contactTargetDropdown, index => { editingNodeData.contactTargetType = Mathf.Min(index, 5); editingNodeData.contactTargetTag = index >= 5 ? document.tags[index - 5] : ""; });
            // The contact shape index is 0 for RECT and 1 for CIRCLE.
            contactShapeGroup = CreateDropdownRow("ContactShapeGroup", "SHAPE:", new[] { "RECT", "CIRCLE" }, out contactShapeDropdown, index => editingNodeData.contactShapeType = index);
            // Index 0 stores an empty tag; index n stores document.tags[n - 1], e.g. index 2
            // stores the second tag.
            objectTagGroup = CreateDropdownRow("ObjectTagGroup", "TAG:", null, out objectTagDropdown, index => editingNodeData.objectTag = index > 0 ? document.tags[index - 1] : "");
            // BreakByValueToTag turns the chosen index into the tag stored for this node; the two
            // Shot-only rows below use it the same way.
            destroyedByGroup = CreateDropdownRow("DestroyedByGroup", "DESTROYED BY:", null, out destroyedByDropdown, index => editingNodeData.destroyedByTag = BreakByValueToTag(editingNodeData, index));
            destroyedByGroup2 = CreateDropdownRow("DestroyedByGroup2", "DESTROYED BY 2:", null, out destroyedByDropdown2, index => editingNodeData.destroyedByTag2 = BreakByValueToTag(editingNodeData, index));
            destroyedByGroup3 = CreateDropdownRow("DestroyedByGroup3", "DESTROYED BY 3:", null, out destroyedByDropdown3, index => editingNodeData.destroyedByTag3 = BreakByValueToTag(editingNodeData, index));
            // Same mapping as the object tag: index 0 clears breakTargetTag, and higher indices
            // pick document.tags[index - 1].
            breakTargetTagGroup = CreateDropdownRow("BreakTargetTagGroup", "TARGET TAG:", null, out breakTargetTagDropdown, index => editingNodeData.breakTargetTag = index > 0 ? document.tags[index - 1] : "");
            breakEffectGroup = CreateDropdownRow("BreakEffectGroup", "EFFECT:", new[] { "NONE", "PARTICLES", "LINES", "SMOKE CIRCLE", "SMOKE SQUARE" }, out breakEffectDropdown, index => editingNodeData.breakEffectType = index);
            stickKeyModeGroup = CreateDropdownRow("StickKeyModeGroup", "KEYS:", new[] { "NONE", "A/D/S/W", "J/L/K/I", "ARROWS", "4/6/2/8" }, out stickKeyModeDropdown, index => editingNodeData.stickKeyMode = index);
            stickCntlModeGroup = CreateDropdownRow("StickCntlModeGroup", "GAMEPAD:", new[] { "NONE", "L-STICK", "R-STICK", "D-PAD" }, out stickCntlModeDropdown, index => editingNodeData.stickCntlMode = index);
            buttonCntlModeGroup = CreateDropdownRow("ButtonCntlModeGroup", "GAMEPAD:", new[] { "NONE", "A", "B", "X", "Y", "LB", "RB", "START", "BACK" }, out buttonCntlModeDropdown, index => editingNodeData.buttonCntlMode = index);
            objectStyleGroup = CreateDropdownRow("ObjectStyleGroup", "STYLE:", new[] { "FILL", "LINE" }, out objectStyleDropdown, index => editingNodeData.objectStyle = index);
            orientationModeGroup = CreateDropdownRow("OrientationModeGroup", "ORIENTATION:", new[] { "LANDSCAPE", "PORTRAIT" }, out orientationModeDropdown, index => editingNodeData.orientationMode = index);
            coordModeGroup = CreateDropdownRow("CoordModeGroup", "COORD:", new[] { "ABSOLUTE", "RELATIVE" }, out coordModeDropdown, index => editingNodeData.coordMode = index);
            getCoordModeGroup = CreateDropdownRow("GetCoordModeGroup", "COORD:", new[] { "ABSOLUTE", "RELATIVE" }, out getCoordModeDropdown, index => editingNodeData.getCoordMode = index);
            shotShapeGroup = CreateDropdownRow("ShotShapeGroup", "SHAPE:", new[] { "CIRCLE", "SQUARE" }, out shotShapeDropdown, index => editingNodeData.shotShapeType = index);
            // Index 1 stores 30 and index 0 stores 60, the inverse of the mapping
            // ShowPropertyDialog uses to fill it.
            settingFpsGroup = CreateDropdownRow("SettingFpsGroup", "FPS:", new[] { "60", "30" }, out settingFpsDropdown, index => editingNodeData.settingFps = index == 1 ? 30 : 60);
            buttonVisualGroup = CreateDropdownRow("ButtonVisualGroup", "VISUAL:", new[] { "LINE", "FILL", "ROUND LINE", "ROUND FILL", "INVISIBLE" }, out buttonVisualDropdown, index => editingNodeData.buttonVisualType = index);
            buttonOutputGroup = CreateDropdownRow("ButtonOutputGroup", "OUTPUT:", new[] { "PULSE", "HOLD" }, out buttonOutputDropdown, index => editingNodeData.buttonOutputType = index);
            stickVisualGroup = CreateDropdownRow("StickVisualGroup", "VISUAL:", new[] { "SQUARE", "PLAIN", "INVISIBLE" }, out stickVisualDropdown, index => editingNodeData.stickVisualType = index);
            // In DropdownIndexToRigidbodyMode's order; its handler takes its own undo snapshot.
            rigidbodyModeGroup = CreateDropdownRow("RigidbodyModeGroup", "BODY:", new[] { "NONE", "STATIC", "KINEMATIC", "DYNAMIC" }, out rigidbodyModeDropdown, null);
            // The listener is attached directly because a null write makes CreateDropdownRow skip
            // the ApplyPropertyEdit wrapper.
            rigidbodyModeDropdown.onValueChanged.AddListener(OnRigidbodyModeDropdownChanged);

            // Each tap flips the bool and shows the mark in one expression. The assignment yields
            // the new value, which SetActive receives, and ApplyPropertyEdit then refreshes the
            // node's visuals.
            rectNullGroup = CreateCheckRow(propertyScrollContent, "RectNullGroup", "NULL:", out rectNullCheckMark, () => ApplyPropertyEdit(() => rectNullCheckMark.SetActive(editingNodeData.isNull = !editingNodeData.isNull)));
            visibleGroup = CreateCheckRow(propertyScrollContent, "VisibleGroup", "VISIBLE:", out visibleCheckMark, () => ApplyPropertyEdit(() => visibleCheckMark.SetActive(editingNodeData.visible = !editingNodeData.visible)));
            hideOnPcGroup = CreateCheckRow(propertyScrollContent, "HideOnPcGroup", "HIDE ON PC:", out hideOnPcCheckMark, () => ApplyPropertyEdit(() => hideOnPcCheckMark.SetActive(editingNodeData.hideOnPC = !editingNodeData.hideOnPC)));
            textureFlipGroup = CreateCheckRow(propertyScrollContent, "TextureFlipGroup", "FLIP:", out textureFlipCheckMark, () => ApplyPropertyEdit(() => textureFlipCheckMark.SetActive(editingNodeData.textureFlip = !editingNodeData.textureFlip)));
            stickLimitAxisGroup = CreateCheckRow(propertyScrollContent, "StickLimitAxisGroup", "ONE AXIS:", out stickLimitAxisCheckMark, () => ApplyPropertyEdit(() => stickLimitAxisCheckMark.SetActive(editingNodeData.stickLimitToOneAxis = !editingNodeData.stickLimitToOneAxis)));
            dynamicsGroup = CreateCheckRow(propertyScrollContent, "DynamicsGroup", "DYNAMICS:", out dynamicsCheckMark, () => ApplyPropertyEdit(() => dynamicsCheckMark.SetActive(editingNodeData.dynamicsEnabled = !editingNodeData.dynamicsEnabled)));

            // One grey shared by the four full-row buttons below.
            Color rowButtonColor = new Color(0.3f, 0.3f, 0.35f);
            colorSettingButton = CreatePropertyButton(propertyScrollContent, "ColorSettingButton", "COLOR", rowButtonColor, OpenColorPalette);
            // The preview square sits inside the button in the control column, and
            // ShowPropertyDialog colours it from the node's index.
            colorSettingButtonPreview = CreateColorPreview(colorSettingButton);
            stopButtonColorButton = CreatePropertyButton(propertyScrollContent, "StopButtonColorButton", "STOP BUTTON COLOR", rowButtonColor, OpenStopButtonColorPalette);
            stopButtonColorPreview = CreateColorPreview(stopButtonColorButton);
            // The lambda reads editingNodeData at tap time, so the texture editor opens on the
            // node the dialog currently shows.
            textureOpenButton = CreatePropertyButton(propertyScrollContent, "TextureOpenButton", "EDIT TEXTURE", rowButtonColor, () => OpenTextureEditor(editingNodeData));
            addTagButton = CreatePropertyButton(propertyScrollContent, "AddTagButton", "ADD TAG", rowButtonColor, OpenAddTagDialog);

            // An empty holder the layout sizes like any row; the two buttons below split it.
            dupDelGroup = new GameObject("DupDelGroup", typeof(RectTransform));
            dupDelGroup.transform.SetParent(propertyScrollContent, false);
            // The node id is read when tapped, not when the button is built.
            duplicateButton = CreatePropertyButton(dupDelGroup.transform, "DuplicateButton", "DUPLICATE", new Color(0.2f, 0.55f, 0.85f), () => DuplicateNode(editingNodeData.id));
            StretchToParent(duplicateButton.GetComponent<RectTransform>());
            // Duplicate spans the left half and stops 15 units short of the centre.
            duplicateButton.GetComponent<RectTransform>().anchorMax = new Vector2(0.5f, 1f);
            duplicateButton.GetComponent<RectTransform>().offsetMax = new Vector2(-15f, 0f);
            deleteButton = CreatePropertyButton(dupDelGroup.transform, "DeleteButton", "DELETE", new Color(0.75f, 0.15f, 0.15f), () => DeleteNode(editingNodeData.id));
            StretchToParent(deleteButton.GetComponent<RectTransform>());
            // Delete spans the right half from 15 units past the centre, leaving a 30-unit gap
            // between the two buttons.
            deleteButton.GetComponent<RectTransform>().anchorMin = new Vector2(0.5f, 0f);
            deleteButton.GetComponent<RectTransform>().offsetMin = new Vector2(15f, 0f);

            // Help rows: the label alone, over the whole row.
            keyboardHelpGroup = CreatePropertyRow(propertyScrollContent, "KeyboardHelpGroup", "A-Z, 0-9: those keys\n\\u \\d \\l \\r: arrows\n\\s: space  \\e: enter  \\\\: backslash");
            // Array help text is shown with the VALUES row for Array nodes.
            arrayHelpGroup = CreatePropertyRow(propertyScrollContent, "ArrayHelpGroup", "Values separated by commas,\ne.g. 1,2,3");
            // Stretching the labels lets the help text use the whole row instead of the left label
            // column CreatePropertyRow gave it.
            StretchToParent(keyboardHelpGroup.transform.Find("Label").GetComponent<RectTransform>());
            StretchToParent(arrayHelpGroup.transform.Find("Label").GetComponent<RectTransform>());
            // Everything stays hidden until ShowPropertyDialog opens it for a node.
            propertyDialog.SetActive(false);

            // The palette: one swatch per RGB8 colour, shown over the dialog by OpenColorPalette.
            colorPaletteDialog = new GameObject("ColorPaletteDialog", typeof(RectTransform), typeof(Image), typeof(GridLayoutGroup));
            // The palette is a sibling of the dialog under the same parent, created after it, so
            // it draws above the dialog.
            colorPaletteDialog.transform.SetParent(parent, false);
            colorPaletteDialog.GetComponent<Image>().color = new Color(0.12f, 0.12f, 0.15f, 0.96f);
            GridLayoutGroup paletteGrid = colorPaletteDialog.GetComponent<GridLayoutGroup>();
            paletteGrid.cellSize = new Vector2(64f, 64f);
            paletteGrid.spacing = new Vector2(8f, 8f);
            paletteGrid.padding = new RectOffset(10, 10, 10, 10);
            paletteGrid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            // Fixed at 13 columns; the grid wraps colours into as many rows as needed.
            paletteGrid.constraintCount = 13;
            // 13 columns of 72 (cell plus spacing) and as many rows as the colours need, plus the padding.
            colorPaletteDialog.GetComponent<RectTransform>().sizeDelta = new Vector2(72f * 13 + 20f, 72f * Mathf.CeilToInt(NodeData.RGB8Colors.Length / 13f) + 20f);
            // One swatch object per RGB8Colors entry, kept so the cursor frame can be moved
            // between them.
            colorSwatchGos = new GameObject[NodeData.RGB8Colors.Length];
            for (int i = 0; i < colorSwatchGos.Length; i++)
            {
                // Copied into a loop-local so each listener keeps its own index. A lambda
                // capturing i would see its final value, because a for loop shares one variable
                // across iterations.
                int colorIndex = i;
                colorSwatchGos[i] = new GameObject("Swatch" + i, typeof(RectTransform), typeof(Image), typeof(Button));
                colorSwatchGos[i].transform.SetParent(colorPaletteDialog.transform, false);
                colorSwatchGos[i].GetComponent<Image>().color = NodeData.RGB8Colors[i];
                colorSwatchGos[i].GetComponent<Button>().onClick.AddListener(() => SelectPaletteColor(colorIndex));
            }
            // Four 4-unit lines along the frame's edges; UpdateColorCursor moves the frame onto
            // the chosen swatch.
            colorCursorFrame = new GameObject("ColorCursorFrame", typeof(RectTransform));
            // The frame starts under the first swatch and stays hidden until UpdateColorCursor
            // shows it.
            colorCursorFrame.transform.SetParent(colorSwatchGos[0].transform, false);
            // Top edge: a line stretched across the swatch's top, 4 units deep.
            CreateColorCursorLine(colorCursorFrame.transform, new Vector2(0f, 1f), Vector2.one, new Vector2(0f, -4f), Vector2.zero);
            // Bottom edge: a line along the swatch's bottom, 4 units high.
            CreateColorCursorLine(colorCursorFrame.transform, Vector2.zero, new Vector2(1f, 0f), Vector2.zero, new Vector2(0f, 4f));
            // Left edge: a 4-unit-wide line up the left side.
            CreateColorCursorLine(colorCursorFrame.transform, Vector2.zero, new Vector2(0f, 1f), Vector2.zero, new Vector2(4f, 0f));
            // Right edge: a 4-unit-wide line up the right side.
            CreateColorCursorLine(colorCursorFrame.transform, new Vector2(1f, 0f), Vector2.one, new Vector2(-4f, 0f), Vector2.zero);
            colorCursorFrame.SetActive(false);
            colorPaletteDialog.SetActive(false);
        }

        /// <summary>
        /// Stacks the rows of currentActiveRows top to bottom in propertyScrollContent, each its
        /// own height tall and its spacing above the next, and sizes the content to hold them; the
        /// content is as wide as the screen, at most 1200.
        /// </summary>
        void UpdatePropertyDialogLayout()
        {
            // Without a scroll content there is nowhere to place the rows, so nothing is laid out.
            if (propertyScrollContent == null) return;
            // A 20-unit margin above the first row.
            float y = 20f;
            foreach (UIRow row in currentActiveRows)
            {
                RectTransform rt = row.go.GetComponent<RectTransform>();
                rt.anchorMin = new Vector2(0f, 1f);
                rt.anchorMax = Vector2.one;
                rt.pivot = new Vector2(0.5f, 1f);
                // Each row is inset 20 units on both sides and spans y to y + height below the
                // top. For example, a 180-high first row fills 20 to 200, and after its 30-unit
                // spacing the next row starts at 230.
                rt.offsetMin = new Vector2(20f, -y - row.height);
                rt.offsetMax = new Vector2(-20f, -y);
                // The spacing is added after every row, including the last, so the content ends
                // with a gap. Rows of 180 and 120 give y = 20 + 210 + 150 = 380.
                y += row.height + row.spacing;
            }
            // Uses the canvas width when canvasRect exists, otherwise the screen width, capped at
            // 1200.
            float width = Mathf.Min(1200f, canvasRect != null ? canvasRect.rect.width : Screen.width);
            ((RectTransform)propertyScrollContent).sizeDelta = new Vector2(width, y);
        }

        /// <summary>
        /// Writes one user edit of a dialog control into the edited node and refreshes it, as the
        /// change handlers of NodegramMain.PropertyControls.cs do; nothing is written while ShowPropertyDialog
        /// fills the controls. The undo snapshot is taken when the dialog closes (SubmitPropertyDialog).
        /// </summary>
        void ApplyPropertyEdit(Action write)
        {
            // Besides the initialization guard, there is nothing to write to while no node is
            // being edited.
            if (isInitializingDialog || editingNodeData == null) return;
            write();
            // The node's visuals are refreshed by id after every single write, so each edit shows
            // at once.
            UpdateVisualsForNode(editingNodeData.id);
        }

        // A dialog row with its label on the left; the control, if any, is added by the caller.
        GameObject CreatePropertyRow(Transform parent, string name, string label)
        {
            GameObject row = new GameObject(name, typeof(RectTransform));
            row.transform.SetParent(parent, false);
            // A 48-point white label, aligned left and centred vertically.
            GameObject labelGo = CreateTextObject("Label", label, 48, Color.white, TextAnchor.MiddleLeft);
            labelGo.transform.SetParent(row.transform, false);
            RectTransform labelRt = labelGo.GetComponent<RectTransform>();
            labelRt.anchorMin = new Vector2(0f, 1f);
            labelRt.anchorMax = Vector2.one;
            // The label fills the row's top 120 units and ends 20 units before the control column,
            // i.e. 580 units from the row's right edge.
            labelRt.offsetMin = new Vector2(0f, -120f);
            labelRt.offsetMax = new Vector2(-PropertyControlWidth - 20f, 0f);
            return row;
        }

        // Puts a control at the start of its row's control column, 100 high in the top 120 units.
        void PlaceRowControl(RectTransform rt, float width)
        {
            // Anchored to the row's top-right corner with a top-left pivot, so the x offset of
            // -560 puts the control's left edge 560 units from the right. A 560-wide control ends
            // exactly at the right edge; a 100-wide box ends 460 short.
            rt.anchorMin = rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0f, 1f);
            // 10 units down, so the 100-high control is centred in the row's top 120 units, beside
            // its label.
            rt.anchoredPosition = new Vector2(-PropertyControlWidth, -10f);
            rt.sizeDelta = new Vector2(width, 100f);
        }

        // An input row: its text is written back when the user ends the edit. A number row takes
        // only what its content type lets the user type.
        GameObject CreateInputRow(string name, string label, out InputField field, Action<string> write, InputField.ContentType contentType = InputField.ContentType.Standard)
        {
            GameObject row = CreatePropertyRow(propertyScrollContent, name, label);
            // The field uses the same 48-point size as the labels.
            field = CreateInputField(row.transform, "InputField", 48);
            field.contentType = contentType;
            PlaceRowControl(field.GetComponent<RectTransform>(), PropertyControlWidth);
            // Using onEndEdit writes once per finished edit rather than per keystroke, and the
            // wrapper makes writes skip while the dialog is being filled.
            field.onEndEdit.AddListener(text => ApplyPropertyEdit(() => write(text)));
            return row;
        }

        /// <summary>
        /// A dropdown row, from Unity's default dropdown, whose "Template" holds the ScrollRect and
        /// "Scrollbar" that ResizeDropdownTemplate sizes. Null options are filled on each open by
        /// the Populate* methods; a null write leaves the wiring to the caller.
        /// </summary>
        GameObject CreateDropdownRow(string name, string label, string[] options, out Dropdown dropdown, Action<int> write)
        {
            GameObject row = CreatePropertyRow(propertyScrollContent, name, label);
            // DefaultControls builds the dropdown with its template child; empty resources are
            // passed.
            GameObject dropdownGo = DefaultControls.CreateDropdown(new DefaultControls.Resources());
            dropdownGo.transform.SetParent(row.transform, false);
            PlaceRowControl(dropdownGo.GetComponent<RectTransform>(), PropertyControlWidth);
            dropdown = dropdownGo.GetComponent<Dropdown>();
            // Caption and list items share BlackFont at 48 points, matching the row labels.
            dropdown.captionText.font = dropdown.itemText.font = BlackFont;
            dropdown.captionText.fontSize = dropdown.itemText.fontSize = 48;
            // Items 120 high, as ResizeDropdownTemplate counts them; the template hangs from the
            // dropdown's bottom-left corner, so the sizeDelta it sets is its size.
            RectTransform templateRt = dropdown.template;
            // With both anchors at the bottom-left corner, the list opens below the dropdown's
            // left edge.
            templateRt.anchorMin = templateRt.anchorMax = Vector2.zero;
            templateRt.pivot = new Vector2(0f, 1f);
            ((RectTransform)templateRt.Find("Viewport/Content")).sizeDelta = new Vector2(0f, 120f);
            ((RectTransform)templateRt.Find("Viewport/Content/Item")).sizeDelta = new Vector2(0f, 120f);
            // Removes the placeholder options DefaultControls.CreateDropdown adds, so the list
            // holds only this row's options.
            dropdown.ClearOptions();
            if (options != null) dropdown.AddOptions(new List<string>(options));
            // Run after the options are added, so the template is sized for this row's fixed
            // entries; dropdowns with null options start with none.
            ResizeDropdownTemplate(dropdown);
            AddDropdownArrowStripper(dropdown);
            // Listeners from a non-null write go through ApplyPropertyEdit, so a value set while
            // the dialog is filled is not written back.
            if (write != null) dropdown.onValueChanged.AddListener(index => ApplyPropertyEdit(() => write(index)));
            return row;
        }

        // A check row: a tap on the box runs onTap, which flips the bool and its check mark.
        GameObject CreateCheckRow(Transform parent, string name, string label, out GameObject checkMark, Action onTap)
        {
            GameObject row = CreatePropertyRow(parent, name, label);
            // The box is a 100-square button placed in the control column.
            GameObject box = new GameObject("CheckBox", typeof(RectTransform), typeof(Image), typeof(Button));
            box.transform.SetParent(row.transform, false);
            PlaceRowControl(box.GetComponent<RectTransform>(), 100f);
            // A tap only runs onTap; the caller's action both flips the bool and shows or hides
            // the mark.
            box.GetComponent<Button>().onClick.AddListener(() => onTap());
            checkMark = new GameObject("CheckMark", typeof(RectTransform), typeof(Image));
            checkMark.transform.SetParent(box.transform, false);
            // The mark is inset 20 units on each side, leaving a 60-square blue fill inside the
            // 100 box.
            StretchToParent(checkMark.GetComponent<RectTransform>(), new RectOffset(20, 20, 20, 20));
            checkMark.GetComponent<Image>().color = new Color(0.2f, 0.55f, 0.85f);
            return row;
        }

        // A button with a centred caption; the caller or the dialog layout places it.
        GameObject CreatePropertyButton(Transform parent, string name, string caption, Color color, Action onTap)
        {
            // The button's Image supplies its colour and its tap target.
            GameObject buttonGo = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            buttonGo.transform.SetParent(parent, false);
            buttonGo.GetComponent<Image>().color = color;
            GameObject captionGo = CreateTextObject("Text", caption, 48, Color.white, TextAnchor.MiddleCenter);
            captionGo.transform.SetParent(buttonGo.transform, false);
            StretchToParent(captionGo.GetComponent<RectTransform>());
            // Wrapped in a lambda so any Action, including a method group, can be attached to
            // onClick.
            buttonGo.GetComponent<Button>().onClick.AddListener(() => onTap());
            return buttonGo;
        }

        // The square in a colour button that shows the colour picked.
        Image CreateColorPreview(GameObject button)
        {
            GameObject previewGo = new GameObject("Preview", typeof(RectTransform), typeof(Image));
            previewGo.transform.SetParent(button.transform, false);
            // Placed like a check box, 100 wide in the control column, so it lines up with the
            // check rows.
            PlaceRowControl(previewGo.GetComponent<RectTransform>(), 100f);
            return previewGo.GetComponent<Image>();
        }
    }
}
