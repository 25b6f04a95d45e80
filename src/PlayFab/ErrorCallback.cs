/*
 * Delegate that receives a PlayFabError, the shape PlayFab error handlers take.
 */
namespace PlayFab {
	public delegate void ErrorCallback(PlayFabError error);
}
