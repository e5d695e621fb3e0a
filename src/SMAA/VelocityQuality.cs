namespace Smaa {
	/// <summary>
	/// Debug pass.
	/// </summary>
	public enum DebugPass {
		Off,
		Edges,
		Weights
	}

	/// <summary>
	/// Edge detection method.
	/// </summary>
	public enum EdgeDetectionMethod {
		Luma = 1,
		Color,
		Depth
	}

	/// <summary>
	/// Edge quality presets.
	/// </summary>
	public enum QualityPreset {
		Low,
		Medium,
		High,
		Ultra,
		Custom
	}

	/// <summary>
	/// HDR mode.
	/// </summary>
	public enum HDRMode {
		Auto,
		On,
		Off
	}
}
