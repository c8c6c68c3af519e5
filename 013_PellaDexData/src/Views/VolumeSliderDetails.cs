using System;

namespace PellaDex.Data.Views;

// Element class 8041: a ValueRange plus the channel the slider drives.
public sealed record VolumeSliderDetails(ValueRange Range, int Channel) : WidgetDetails;
