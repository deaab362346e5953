namespace ZalvoVo.Desktop.Core.Auth.Google;

// Checks an id_token's claims before we forward it to Supabase, so a token minted for a DIFFERENT application or a DIFFERENT
// moment fails HERE with a legible reason.
public static partial class IdTokenCheck
{
}
