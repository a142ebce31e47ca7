/*
 * Reasons a login can fail: bad credentials, a server error or a network error.
 */
namespace Jalvotec.Core
{
	public enum LoginError {
		BadCredentials,
		ServerError,
		NetworkError
	}
}
