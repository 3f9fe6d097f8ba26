/*
 * Signs the user in to a cloud account with MSAL as a public client and supplies access tokens for
 * the sync scope. Every public method first awaits a one-time registration of a persistent token
 * cache in the local application data folder. Each then works with the accounts in that cache.
 * TokenAsync tries a silent token and falls back to an interactive sign-in parented to a window.
 * SignedInAsAsync picks a display name from token claims. SignOutAsync removes every cached
 * account, then clears LordeRaData's cache.
 */
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensions.Msal;
using System.IO;
using System.Security.Claims;
using System.Windows;
using System.Windows.Interop;

namespace LordeRa.LiveTelemetry.LordeRaLink;

public static class LordeRaAccount
{
    
    
    
    
    private const string ClientId = "00000000-0000-0000-0000-000000000000";
    private const string Authority =
        "https://00000000-0000-0000-0000-000000000000.ciamlogin.com/00000000-0000-0000-0000-000000000000";

    private static readonly string[] Scopes = ["api://00000000-0000-0000-0000-000000000000/Sync.ReadWrite"];

    /// <summary>
    /// One client instance per process, shared by all methods so they use the same token cache.
    /// </summary>
    private static readonly IPublicClientApplication App = PublicClientApplicationBuilder
        .Create(ClientId)
        .WithAuthority(Authority, true)
        .WithRedirectUri("http://localhost") 
        .Build();

    /// <summary>
    /// Holds the registration task so later calls await the same work instead of registering again.
    /// </summary>
    private static Task? _cacheReady;

    
    public static async Task<string?> SignedInAsAsync()
    {
        await EnsureCacheAsync();
        var account = (await App.GetAccountsAsync()).FirstOrDefault();
        // Null means no cached account. Any other result, even the fallback text, means an account
        // exists.
        if (account is null)
        {
            return null;
        }

        try
        {
            
            // Claims are tried in order: email, emails, preferred_username unless it ends in
            // .onmicrosoft.com, then name, then fixed text. A failed silent call also returns that
            // text.
            var result = await App.AcquireTokenSilent(Scopes, account).ExecuteAsync();
            var email = result.ClaimsPrincipal?.FindFirst("email")?.Value;
            if (!string.IsNullOrEmpty(email))
            {
                return email;
            }
            var emails = result.ClaimsPrincipal?.FindFirst("emails")?.Value;
            if (!string.IsNullOrEmpty(emails))
            {
                return emails;
            }
            
            var sub = result.ClaimsPrincipal?.FindFirst("preferred_username")?.Value;
            if (!string.IsNullOrEmpty(sub) && !sub.EndsWith(".onmicrosoft.com", StringComparison.OrdinalIgnoreCase))
            {
                return sub;
            }
            var name = result.ClaimsPrincipal?.FindFirst("name")?.Value;
            return !string.IsNullOrEmpty(name) ? name : "your LordeRa account";
        }
        catch (MsalException)
        {
            return "your LordeRa account";
        }
    }

    
    public static async Task<string?> TokenAsync(Window? owner, CancellationToken cancellationToken = default)
    {
        await EnsureCacheAsync();
        var account = (await App.GetAccountsAsync()).FirstOrDefault();
        if (account is not null)
        {
            try
            {
                var silent = await App.AcquireTokenSilent(Scopes, account).ExecuteAsync(cancellationToken);
                return silent.AccessToken;
            }
            catch (MsalUiRequiredException)
            {
                
            }
        }

        // Reached with no cached account, or when the silent call needs UI. With no window, no
        // interactive sign-in is possible.
        if (owner is null)
        {
            return null;
        }

        try
        {
            var interactive = await App.AcquireTokenInteractive(Scopes)
                .WithParentActivityOrWindow(new WindowInteropHelper(owner).Handle)
                .WithPrompt(Prompt.SelectAccount)
                .ExecuteAsync(cancellationToken);
            return interactive.AccessToken;
        }
        catch (MsalClientException ex) when (ex.ErrorCode == "authentication_canceled")
        {
            // Only cancellation maps to null. Other client errors propagate to the caller.
            return null;
        }
    }

    
    public static async Task SignOutAsync()
    {
        await EnsureCacheAsync();
        foreach (var account in await App.GetAccountsAsync())
        {
            await App.RemoveAsync(account);
        }

        LordeRaData.ForgetCache();
    }

    
    /// <summary>
    /// The first call starts registration and later calls get the same task. Because
    /// RegisterCacheAsync swallows errors, a failed registration leaves tokens in memory only for
    /// this process.
    /// </summary>
    private static Task EnsureCacheAsync() => _cacheReady ??= RegisterCacheAsync();

    private static async Task RegisterCacheAsync()
    {
        try
        {
            var properties = new StorageCreationPropertiesBuilder(
                "lordera_msal_cache.dat", LocalFolder).Build();
            var helper = await MsalCacheHelper.CreateAsync(properties);
            helper.RegisterCache(App.UserTokenCache);
        }
        catch
        {
            
        }
    }

    /// <summary>
    /// Creates the folder on every access if it is missing, so callers can write into it at once.
    /// </summary>
    internal static string LocalFolder
    {
        get
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LordeRa.LiveTelemetry");
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
