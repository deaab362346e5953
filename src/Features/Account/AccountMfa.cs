using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZalvoVo.Desktop.Core.Http;
using static ZalvoVo.Desktop.Core.Svc;

namespace ZalvoVo.Desktop.Features.Account;

/// <summary>
/// Remove the signed-in user's authenticator-app factor from Auth (direct <c>/auth/v1</c> calls).
/// </summary>
public static class AccountMfa
{
    /// <summary>Deletes every TOTP factor of the signed-in user. Returns null on success, else the error message.</summary>
    public static async Task<string?> RemoveAuthenticatorAsync()
    {
        var user = await Api.AuthAsync<GoTrueUserFactors>(System.Net.Http.HttpMethod.Get, "user");
        // A failed user fetch returns its message before any factor is touched.
        if (user is not ApiResult<GoTrueUserFactors>.Ok okUser) return user.ErrorMessage;

        // A missing factor list counts as empty, so nothing is deleted and the call reports
        // success. The type match ignores case, and factors of any status are included.
        var totpFactors = (okUser.Value?.Factors ?? [])
            .Where(f => string.Equals(f.FactorType, "totp", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(f.Id))
            .ToList();

        foreach (var f in totpFactors)
        {
            // Stops at the first failed delete. Factors already deleted stay deleted. The id is
            // escaped before going into the path.
            var deleted = await Api.AuthAsync<bool>(System.Net.Http.HttpMethod.Delete, "factors/" + Uri.EscapeDataString(f.Id!));
            if (deleted is ApiResult<bool>.Error del) return del.Message;
        }

        return null;
    }
}
