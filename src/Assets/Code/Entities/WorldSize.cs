/*
 * World sizes, sent between peers as int values 0 (Small) to 5 (PrefabEditor).
 */
namespace Assets.Code.Entities {
	public enum WorldSize {
		Small,
		Medium,
		Large,
		ExtraLarge,
		Huge,
		PrefabEditor
	}
}
