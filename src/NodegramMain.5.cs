using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System;
using System.Collections.Generic;

namespace Nodegram
{
    public partial class NodegramMain : MonoBehaviour
    {
        /// <summary>
        /// Opens the property dialog for one node and shows only the rows that apply to its
        /// NodeType. Each row is hidden or shown, then filled from the node's current values, then
        /// added to the layout list in display order. Every UI reference is optional; a null field
        /// just skips its row, so a scene that lacks a control still opens the dialog.
        /// </summary>
        public void ShowPropertyDialog(NodeData nodeData)
        {
            // Set before any early return so the selection outline and later edits target this
            // node even when the dialog object is absent.
            editingNodeData = nodeData;
            UpdateSelectionOutlines();

            // Without the dialog root there is nothing to fill; the node is still recorded as
            // being edited.
            if (fontSizeDialog == null)
                return;

            fontSizeDialog.SetActive(true);
            // Set while fields and dropdowns are being filled so change handlers can tell
            // programmatic writes from user edits. It is cleared only at the very end, so an
            // exception in between would leave it set.
            isInitializingDialog = true;

            // Found by name under the width ratio group; if the child is renamed in the scene, the
            // outline checkbox is silently never shown.
            Transform outlineToggle = (widthRatioGroup != null) ? widthRatioGroup.transform.Find("OutlineToggle") : null;

            NodeType type = nodeData.type;
            // Each flag below decides one row's visibility; the same flags later pick the rows for
            // layout, so a new row must be handled in both places.
            bool showRectNull = type == NodeType.Rect;
            bool showSetting = type == NodeType.Setting;
            bool showPropertyInstallationInput = (type == NodeType.Const || type == NodeType.Random || type == NodeType.Var || type == NodeType.Text);
            bool showTextInput = type == NodeType.Text;
            bool showSize = (type == NodeType.Rect || type == NodeType.Character || type == NodeType.Button);
            bool showWidthRatio = (type == NodeType.Text);
            bool showTextToggle = (type == NodeType.Text);
            bool showRigidbodyMode = type == NodeType.Rect || type == NodeType.Circle;
            bool showColorSetting = type == NodeType.Rect || type == NodeType.Circle || type == NodeType.Button || type == NodeType.Stick || type == NodeType.Bg || type == NodeType.Character || type == NodeType.OnBreak;
            bool showButtonVisual = type == NodeType.Button;
            bool showButtonOutput = type == NodeType.Button;
            bool showStickVisual = type == NodeType.Stick;
            bool showStickSignalMode = type == NodeType.Stick;
            // The threshold row depends on the saved signal mode, not the dropdown, so changing
            // the mode in the dialog needs the dialog to be refreshed to show or hide it.
            bool showStickThreshold = (type == NodeType.Stick && nodeData.stickSignalMode == 1);
            bool showCompareMode = type == NodeType.Compare;
            bool showCounter = type == NodeType.Counter;
            // Min and max apply only when counterType is nonzero; type 0 shows the type dropdown
            // alone.
            bool showCounterMinMax = (type == NodeType.Counter && nodeData.counterType != 0);
            bool showTriggerDelay = type == NodeType.Trigger;
            bool showVelocityFrames = type == NodeType.Velocity;
            bool showIntType = type == NodeType.Int;
            bool showContactTarget = type == NodeType.Contact;
            bool showObjectTag = (type == NodeType.Rect || type == NodeType.Circle || type == NodeType.Character || type == NodeType.Shot);
            bool showDestroyedBy = (type == NodeType.Rect || type == NodeType.Circle || type == NodeType.Character || type == NodeType.Shot);
            bool showDynamics = type == NodeType.Setting;
            bool showSettingDetailTog = type == NodeType.Setting;
            bool showVisibleCheckbox = (type == NodeType.Character);
            bool showCoordMode = (type == NodeType.Rect || type == NodeType.Circle);
            // Always false, so the layer group stays hidden for every node type; the layer input
            // row is shown instead.
            bool showLayerGroup = false;
            bool showLayerInput = (type == NodeType.Text || type == NodeType.Rect || type == NodeType.Circle || type == NodeType.Character);
            bool showObjectStyle = (type == NodeType.Rect || type == NodeType.Circle || type == NodeType.Shot);
            bool showSoundVolume = (type == NodeType.Sound);
            bool showKeyboardKeys = (type == NodeType.Keyboard);
            bool showSettingFps = (type == NodeType.Setting);
            bool showTexture = (type == NodeType.Texture);
            bool showArray = (type == NodeType.Array);
            bool showGetCoordMode = (type == NodeType.GetPos || type == NodeType.GetRot);
            bool showBreakTargetTag = (type == NodeType.OnBreak);
            bool showBreakEffect = (type == NodeType.OnBreak);
            bool showStickKeyMode = (type == NodeType.Stick);
            bool showStickCntlMode = (type == NodeType.Stick);
            bool showButtonCntlMode = (type == NodeType.Button);
            bool showHideOnPC = (type == NodeType.Stick || type == NodeType.Button);

            if (compareModeGroup != null)
                compareModeGroup.SetActive(showCompareMode);

            if (propertyInputFieldGroup != null)
            {
                propertyInputFieldGroup.SetActive(showPropertyInstallationInput);
                if (showPropertyInstallationInput && propertyInputField != null)
                {
                    // Const and Random share constValue as the value shown in the one input field;
                    // Var shows its initial value instead, and Text switches the field to free
                    // text.
                    if (type == NodeType.Const || type == NodeType.Random)
                    {
                        propertyInputField.contentType = InputField.ContentType.DecimalNumber;
                        // ToString uses the current culture, so the decimal separator shown
                        // follows the system locale.
                        propertyInputField.text = nodeData.constValue.ToString();
                    }
                    else if (type == NodeType.Var)
                    {
                        propertyInputField.contentType = InputField.ContentType.DecimalNumber;
                        propertyInputField.text = nodeData.varInitValue.ToString();
                    }
                    else if (type == NodeType.Text)
                    {
                        propertyInputField.contentType = InputField.ContentType.Standard;
                        propertyInputField.text = nodeData.textValue;
                    }
                }
            }

            if (rectNullGroup != null)
                rectNullGroup.SetActive(showRectNull);

            if (showRectNull && rectNullCheckMark != null)
                rectNullCheckMark.SetActive(nodeData.isNull);

            if (settingGravityGroup != null)
                settingGravityGroup.SetActive(showSetting);

            // Format "0.##" keeps at most two decimals, e.g. 9.8123 shows as 9.81 and 2.0 as 2.
            if (showSetting && settingGravityInputField != null)
                settingGravityInputField.text = nodeData.gravityValue.ToString("0.##");

            if (settingFrictionGroup != null)
                settingFrictionGroup.SetActive(showSetting);

            if (settingBouncinessGroup != null)
                settingBouncinessGroup.SetActive(showSetting);

            if (settingDragGroup != null)
                settingDragGroup.SetActive(showSetting);

            if (showSetting)
            {
                if (settingFrictionInputField != null)
                    settingFrictionInputField.text = nodeData.settingFriction.ToString("0.##");
                if (settingBouncinessInputField != null)
                    settingBouncinessInputField.text = nodeData.settingBounciness.ToString("0.##");
                if (settingDragInputField != null)
                    settingDragInputField.text = nodeData.settingDrag.ToString("0.##");
            }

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

            if (destroyedByGroup != null)
            {
                destroyedByGroup.SetActive(showDestroyedBy);
                // The dropdown is rebuilt on each open so its options match the node's current
                // state.
                if (showDestroyedBy)
                    PopulateDestroyedByDropdown(nodeData);
            }

            // Shot nodes get two extra destroyed-by rows on top of the shared one.
            bool showDestroyedByShot = (type == NodeType.Shot);
            if (destroyedByGroup2 != null)
                destroyedByGroup2.SetActive(showDestroyedByShot);

            if (destroyedByGroup3 != null)
                destroyedByGroup3.SetActive(showDestroyedByShot);

            if (contactShapeGroup != null)
                contactShapeGroup.SetActive(showContactTarget);

            if (contactSizeGroup != null)
                contactSizeGroup.SetActive(showContactTarget);

            if (orientationModeGroup != null)
                orientationModeGroup.SetActive(showSettingDetailTog);

            // The stop button color button is also toggled further down with the same flag; both
            // writes give the same result.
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

            if (sizeInputGroup != null)
                sizeInputGroup.SetActive(showTextInput);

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

            if (keyboardHelpGroup != null)
                keyboardHelpGroup.SetActive(showKeyboardKeys);

            if (settingFpsGroup != null)
                settingFpsGroup.SetActive(showSettingFps);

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
                if (showArray) PopulateArrayValues(nodeData);
            }

            if (arrayHelpGroup != null)
                arrayHelpGroup.SetActive(showArray);

            // Always hidden regardless of node type.
            if (getTargetGroup != null)
                getTargetGroup.SetActive(false);

            if (getCoordModeGroup != null)
                getCoordModeGroup.SetActive(showGetCoordMode);

            if (breakTargetTagGroup != null)
            {
                breakTargetTagGroup.SetActive(showBreakTargetTag);
                if (showBreakTargetTag)
                    PopulateBreakTargetTagDropdown(nodeData);
            }

            if (breakEffectGroup != null)
            {
                breakEffectGroup.SetActive(showBreakEffect);
                if (showBreakEffect && breakEffectDropdown != null)
                {
                    // Dropdown values are assigned straight from the stored integers;
                    // AppendArrowText is called after each value so the caption reflects the new
                    // selection.
                    breakEffectDropdown.value = nodeData.breakEffectType;
                    AppendArrowText(breakEffectDropdown);
                }
            }

            if (stickKeyModeGroup != null)
            {
                stickKeyModeGroup.SetActive(showStickKeyMode);
                if (showStickKeyMode && stickKeyModeDropdown != null)
                {
                    stickKeyModeDropdown.value = nodeData.stickKeyMode;
                    AppendArrowText(stickKeyModeDropdown);
                }
            }

            if (stickCntlModeGroup != null)
            {
                stickCntlModeGroup.SetActive(showStickCntlMode);
                if (showStickCntlMode && stickCntlModeDropdown != null)
                {
                    stickCntlModeDropdown.value = nodeData.stickCntlMode;
                    AppendArrowText(stickCntlModeDropdown);
                }
            }

            if (buttonCntlModeGroup != null)
            {
                buttonCntlModeGroup.SetActive(showButtonCntlMode);
                if (showButtonCntlMode && buttonCntlModeDropdown != null)
                {
                    buttonCntlModeDropdown.value = nodeData.buttonCntlMode;
                    AppendArrowText(buttonCntlModeDropdown);
                }
            }

            if (objectStyleGroup != null)
            {
                objectStyleGroup.SetActive(showObjectStyle);
                if (showObjectStyle && objectStyleDropdown != null)
                {
                    objectStyleDropdown.value = nodeData.objectStyle;
                    AppendArrowText(objectStyleDropdown);
                }
            }

            if (showCounter && counterTypeDropdown != null)
            {
                counterTypeDropdown.value = nodeData.counterType;
                AppendArrowText(counterTypeDropdown);
            }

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
                AppendArrowText(intTypeDropdown);
            }

            if (showContactTarget)
            {
                PopulateContactTargetDropdown(nodeData);
                if (contactShapeDropdown != null) { contactShapeDropdown.value = nodeData.contactShapeType; AppendArrowText(contactShapeDropdown); }

                {
                    if (contactSizeInputField != null)
                        contactSizeInputField.text = (nodeData.fontSize > 0 ? nodeData.fontSize : 100).ToString();
                }
            }


            if (showObjectTag) PopulateObjectTagDropdown(nodeData);

            if (showSettingDetailTog && orientationModeDropdown != null)
            {
                // Clamped to 0 or 1 because the orientation dropdown has two entries; an
                // out-of-range stored value shows as the nearest.
                orientationModeDropdown.value = Mathf.Clamp(nodeData.orientationMode, 0, 1);
                AppendArrowText(orientationModeDropdown);
            }

            if (showDynamics && dynamicsCheckMark != null)
                dynamicsCheckMark.SetActive(nodeData.dynamicsEnabled);

            if (showCoordMode && coordModeDropdown != null)
            {
                coordModeDropdown.value = nodeData.coordMode;
                AppendArrowText(coordModeDropdown);
            }

            if (showLayerInput && layerInputField != null)
                layerInputField.text = nodeData.layer.ToString();

            if (showSize)
            {
                if (rectWidthInputField != null)
                    rectWidthInputField.text = Mathf.RoundToInt(nodeData.layoutWidthRatio).ToString();
                if (rectHeightInputField != null)
                    rectHeightInputField.text = nodeData.fontSize.ToString();
            }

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
                    AppendArrowText(shotShapeDropdown);
                }
            }

            if (showSoundVolume && soundVolumeInputField != null)
                soundVolumeInputField.text = nodeData.soundVolume.ToString();

            if (showKeyboardKeys && keyboardKeysInputField != null)
                keyboardKeysInputField.text = nodeData.keyboardKeys;

            if (showSettingFps && settingFpsDropdown != null)
            {
                // Only 30 maps to entry 1; any other stored fps, including 60 or 0, shows entry 0.
                settingFpsDropdown.value = nodeData.settingFps == 30 ? 1 : 0;
                AppendArrowText(settingFpsDropdown);
            }

            // Unlike the other dropdowns, no arrow text is appended here.
            if (showGetCoordMode && getCoordModeDropdown != null)
                getCoordModeDropdown.value = nodeData.getCoordMode;

            // The font size slider and its label are always hidden; Text nodes use the size input
            // field instead.
            if (fontSizeSlider != null)
                fontSizeSlider.gameObject.SetActive(false);

            if (fontSizeLabel != null)
                fontSizeLabel.gameObject.SetActive(false);

            if (showTextInput && sizeInputField != null)
                sizeInputField.text = nodeData.fontSize.ToString();

            if (widthRatioGroup != null)
            {
                widthRatioGroup.SetActive(showWidthRatio);
                if (showWidthRatio)
                {
                    // The Button branch cannot run, because showWidthRatio is true only for Text
                    // nodes.
                    if (type == NodeType.Button)
                    {
                        if (widthRatioInputField != null) widthRatioInputField.text = Mathf.RoundToInt(nodeData.layoutWidthRatio).ToString();
                        if (widthRatioLabel != null) widthRatioLabel.text = "WIDTH:";
                    }
                    else if (type == NodeType.Text)
                    {
                        // Text width ratio shows one decimal, e.g. 0.75 shows as 0.8.
                        if (widthRatioInputField != null) widthRatioInputField.text = nodeData.layoutWidthRatio.ToString("0.0");
                        if (widthRatioLabel != null) widthRatioLabel.text = "WIDTH RATIO:";
                    }
                }
            }

            if (outlineToggle != null)
            {
                outlineToggle.gameObject.SetActive(showTextToggle);
                if (showTextToggle)
                    UpdateOutlineCheckMark();
            }

            if (rigidbodyModeGroup != null)
            {
                rigidbodyModeGroup.SetActive(showRigidbodyMode);
                if (showRigidbodyMode) UpdateRigidbodyModeDropdown();
            }

            if (colorSettingButton != null)
            {
                colorSettingButton.SetActive(showColorSetting);
                if (showColorSetting)
                {
                    if (colorSettingButtonPreview != null)
                    {
                        // OnBreak nodes show their break color; every other colored node shows
                        // textColorIndex. An index outside the palette shows white instead of
                        // throwing.
                        int currentColorIdx = (type == NodeType.OnBreak) ? nodeData.breakColorIndex : nodeData.textColorIndex;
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

            if (stickThresholdGroup != null)
                stickThresholdGroup.SetActive(showStickThreshold);

            if (stickLimitAxisGroup != null)
                stickLimitAxisGroup.SetActive(showStickThreshold);

            if (showButtonVisual && buttonVisualDropdown != null)
            {
                buttonVisualDropdown.value = nodeData.buttonVisualType;
                AppendArrowText(buttonVisualDropdown);
            }

            if (showButtonOutput && buttonOutputDropdown != null)
            {
                buttonOutputDropdown.value = nodeData.buttonOutputType;
                AppendArrowText(buttonOutputDropdown);
            }

            if (showStickVisual && stickVisualDropdown != null)
            {
                stickVisualDropdown.value = nodeData.stickVisualType;
                AppendArrowText(stickVisualDropdown);
            }

            if (showStickSignalMode && stickSignalModeDropdown != null)
            {
                stickSignalModeDropdown.value = nodeData.stickSignalMode;
                AppendArrowText(stickSignalModeDropdown);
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
                AppendArrowText(compareModeDropdown);
            }

            // The order rows are added here is the order they are laid out top to bottom. Heights
            // and spacing are in layout units; taller rows hold help text or extra controls.
            List<UIRow> activeRows = new List<UIRow>();

            if (showPropertyInstallationInput && propertyInputFieldGroup != null) activeRows.Add(new UIRow { go = propertyInputFieldGroup, height = 180, spacing = 30 });
            if (showTextInput && sizeInputGroup != null) activeRows.Add(new UIRow { go = sizeInputGroup, height = 120, spacing = 30 });
            // These use the type directly, which matches showArray.
            if (type == NodeType.Array && arrayValuesGroup != null) activeRows.Add(new UIRow { go = arrayValuesGroup, height = 120, spacing = 30 });
            if (type == NodeType.Array && arrayHelpGroup != null) activeRows.Add(new UIRow { go = arrayHelpGroup, height = 160, spacing = 30 });

            if (showSize)
            {
                if (rectWidthGroup != null) activeRows.Add(new UIRow { go = rectWidthGroup, height = 120, spacing = 30 });
                if (rectHeightGroup != null) activeRows.Add(new UIRow { go = rectHeightGroup, height = 120, spacing = 30 });
            }

            if (showWidthRatio && widthRatioGroup != null)
            {
                // 380 with the outline checkbox below the ratio, 220 without; for Text nodes the
                // checkbox is always shown, so 380 applies.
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
            if (showCounterMinMax)
            {
                if (counterMinGroup != null) activeRows.Add(new UIRow { go = counterMinGroup, height = 120, spacing = 30 });
                if (counterMaxGroup != null) activeRows.Add(new UIRow { go = counterMaxGroup, height = 120, spacing = 30 });
            }
            if (showIntType && intTypeGroup != null) activeRows.Add(new UIRow { go = intTypeGroup, height = 120, spacing = 30 });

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

            if (showRectNull && rectNullGroup != null) activeRows.Add(new UIRow { go = rectNullGroup, height = 120, spacing = 30 });

            if (showSettingDetailTog)
            {
                if (orientationModeGroup != null) activeRows.Add(new UIRow { go = orientationModeGroup, height = 120, spacing = 30 });
            }

            if (showSettingFps && settingFpsGroup != null) activeRows.Add(new UIRow { go = settingFpsGroup, height = 120, spacing = 30 });
            if (showDynamics && dynamicsGroup != null) activeRows.Add(new UIRow { go = dynamicsGroup, height = 120, spacing = 30 });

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
            if (showKeyboardKeys && keyboardHelpGroup != null) activeRows.Add(new UIRow { go = keyboardHelpGroup, height = 320, spacing = 30 });

            if (showGetCoordMode && getCoordModeGroup != null) activeRows.Add(new UIRow { go = getCoordModeGroup, height = 120, spacing = 30 });
            if (showBreakTargetTag && breakTargetTagGroup != null) activeRows.Add(new UIRow { go = breakTargetTagGroup, height=120, spacing = 30 });
            if (showBreakEffect && breakEffectGroup != null) activeRows.Add(new UIRow { go = breakEffectGroup, height = 120, spacing = 30 });

            if (showLayerInput && layerInputGroup != null) activeRows.Add(new UIRow { go = layerInputGroup, height = 120, spacing = 30 });
            // The duplicate and delete row is added for every node type and always comes last.
            if (dupDelGroup != null) activeRows.Add(new UIRow { go = dupDelGroup, height = 120, spacing = 30 });

            // Stored so the layout can be recomputed later without rebuilding the list.
            currentActiveRows = activeRows;
            UpdatePropertyDialogLayout();


            ScrollRect scroll = fontSizeDialog.GetComponentInChildren<ScrollRect>();
            if (scroll != null)
            {
                // 1 is the top in ScrollRect's normalized range, so each open starts scrolled to
                // the first row. This runs after the layout so the new content size is used.
                scroll.verticalNormalizedPosition = 1f;
            }

            isInitializingDialog = false;
        }
    }
}
