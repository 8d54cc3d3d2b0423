/*
 * Adds a night colour grade as a global URP Volume with a profile built in code; TickGrade sets
 * the volume weight from the sun's height each frame, and TeardownGrade destroys both the object
 * and the profile.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using LightType = UnityEngine.LightType;
using LightShadows = UnityEngine.LightShadows;
using Object = UnityEngine.Object;

public partial class DawnPlugin
{
    // A global post-processing volume that is faded in as the sun goes down.
    private GameObject _gradeObject;
    private Volume _gradeVolume;
    private VolumeProfile _gradeProfile;

    private void SetupGrade()
    {
        // Created here and destroyed in TeardownGrade, so it never touches the world's own
        // profiles.
        _gradeProfile = ScriptableObject.CreateInstance<VolumeProfile>();
        _gradeProfile.name = "Dawn Night";

        // A cool filter with a little more contrast and less saturation.
        var color = _gradeProfile.Add<ColorAdjustments>(true);
        color.postExposure.value = 0f;
        color.contrast.value = 10f;
        color.hueShift.value = 0f;
        color.saturation.value = -12f;
        color.colorFilter.value = Color.Lerp(Color.white, new Color(0.8f, 0.87f, 1f), 0.5f);

        // Blue shadows with neutral highlights.
        var split = _gradeProfile.Add<SplitToning>(true);
        split.shadows.value = new Color(0.32f, 0.42f, 0.72f);
        split.highlights.value = new Color(0.5f, 0.5f, 0.5f);
        split.balance.value = -25f;

        var mixer = _gradeProfile.Add<ChannelMixer>(true);
        mixer.redOutRedIn.value = 92f;
        mixer.redOutGreenIn.value = 0f;
        mixer.redOutBlueIn.value = 0f;
        mixer.greenOutRedIn.value = 0f;
        mixer.greenOutGreenIn.value = 100f;
        mixer.greenOutBlueIn.value = 0f;
        mixer.blueOutRedIn.value = 0f;
        mixer.blueOutGreenIn.value = 0f;
        mixer.blueOutBlueIn.value = 100f;

        var vignette = _gradeProfile.Add<Vignette>(true);
        vignette.color.value = Color.black;
        vignette.center.value = new Vector2(0.5f, 0.5f);
        vignette.intensity.value = 0.3f;
        vignette.smoothness.value = 0.45f;
        vignette.rounded.value = false;

        // Film grain is added inactive with zero intensity.
        var grain = _gradeProfile.Add<FilmGrain>(false);
        grain.intensity.Override(0f);

        _gradeObject = new GameObject("Dawn Night Grade") { layer = 0 };
        _gradeVolume = _gradeObject.AddComponent<Volume>();
        _gradeVolume.isGlobal = true;
        // The high priority lets this volume's overrides take precedence over lower-priority
        // volumes.
        _gradeVolume.priority = 200f;
        _gradeVolume.sharedProfile = _gradeProfile;
        // Zero weight until the first TickGrade.
        _gradeVolume.weight = 0f;
    }

    private void TeardownGrade()
    {
        if (_gradeObject != null) Destroy(_gradeObject);
        _gradeObject = null;
        _gradeVolume = null;
        if (_gradeProfile != null) Destroy(_gradeProfile);
        _gradeProfile = null;
    }

    private void TickGrade()
    {
        // 0 while the sun is 1 degree up or higher, full at 12 below; at -5.5 degrees the weight
        // is 0.5.
        if (_gradeVolume != null) _gradeVolume.weight = Ramp(1f, -12f, _sunElevation);
    }
}
