/*
 * Declares an enum naming three watermark kinds: none, image or text.
 */
namespace Controls
{
	public enum WatermarkType
	{
		/// <summary>
		/// First member, so it is zero and the enum's default value.
		/// </summary>
		None,
		Image,
		Text
	}
}
