using System;
using System.Collections.Generic;
using Windows.Security.Credentials;

namespace AlbeRo.Classes
{
// Persists the OptosAdvance index login — username AND password — in the
// Windows Credential Locker (PasswordVault), so the secret is never
// stored locally in plain text.
//
// All credentials are kept under the single VaultResource, keyed by the
// SQL login name.
public static class OptosAdvanceCredentials
{
	public const string VaultResource = "DradeZa.OptosAdvance";

	public static void Save(string login, string password)
	{
		if (string.IsNullOrWhiteSpace(login))
			throw new ArgumentException("A SQL login name is required.", "login");

		PasswordVault vault = new PasswordVault();
		RemoveExisting(vault, login);
		vault.Add(new PasswordCredential(VaultResource, login.Trim(), password ?? string.Empty));
	}

	public static bool TryGet(string login, out string password)
	{
		password = null;
		if (string.IsNullOrWhiteSpace(login))
			return false;

		try
		{
			PasswordVault vault = new PasswordVault();
			PasswordCredential credential = vault.Retrieve(VaultResource, login.Trim());
			credential.RetrievePassword();
			password = credential.Password;
			return true;
		}
		catch
		{
			// No stored SQL credential yet (or the Credential Locker is
			// unavailable) — the caller decides what to do.
			return false;
		}
	}

	private static void RemoveExisting(PasswordVault vault, string login)
	{
		IReadOnlyList<PasswordCredential> credentials;
		try
		{
			credentials = vault.FindAllByResource(VaultResource);
		}
		catch
		{
			// Nothing stored under this resource yet.
			return;
		}

		foreach (PasswordCredential credential in credentials)
		{
			if (string.Equals(credential.UserName, login.Trim(), StringComparison.OrdinalIgnoreCase))
				vault.Remove(credential);
		}
	}
}
}
