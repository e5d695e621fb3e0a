/*
 * Enumerates three client game states: active, winner and loser.
 */
namespace Assets.Code.SteamIntegration
{
	public enum EClientGameState
	{
		k_EClientGameActive,
		k_EClientGameWinner,
		k_EClientGameLoser
	}
}
