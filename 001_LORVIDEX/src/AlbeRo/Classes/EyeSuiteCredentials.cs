using System;
using System.Collections.Generic;
using Windows.Security.Credentials;

namespace AlbeRo.Classes {
  /// <summary>
  /// Where EyeSuite's MySQL user's password is kept: the Credential Locker, one
  /// credential per user name under <see cref="VaultResource"/>.
  /// </summary>
  public static class EyeSuiteCredentials {
    public const string VaultResource = "DradeZa.EyeSuite";

    public static void Save(string user, string password) {
      if (string.IsNullOrWhiteSpace(user)) {
        throw new ArgumentException("A MySQL user name is required.", "user");
      }
      var vault = new PasswordVault();
      RemoveExisting(vault, user);
      vault.Add(new PasswordCredential(VaultResource, user.Trim(), password ?? string.Empty));
    }

    public static bool TryGet(string user, out string password) {
      password = null;
      if (string.IsNullOrWhiteSpace(user)) {
        return false;
      }
      try {
        var vault = new PasswordVault();
        var credential = vault.Retrieve(VaultResource, user.Trim());
        credential.RetrievePassword();
        password = credential.Password;
        return true;
      } catch {
        return false;
      }
    }

    public static void Remove(string user) {
      if (string.IsNullOrWhiteSpace(user)) {
        return;
      }
      try {
        RemoveExisting(new PasswordVault(), user);
      } catch {
        // Nothing saved under this username is not a failure.
      }
    }

    private static void RemoveExisting(PasswordVault vault, string user) {
      IReadOnlyList<PasswordCredential> existing;
      try {
        existing = vault.FindAllByResource(VaultResource);
      } catch {
        return;
      }
      foreach (var credential in existing) {
        if (string.Equals(credential.UserName, user.Trim(),
            StringComparison.OrdinalIgnoreCase)) {
          vault.Remove(credential);
        }
      }
    }
  }

  /// <summary>
  /// What a connection test learned: whether it succeeded, the line to show, the
  /// server version, and how many patients and static examinations the database holds.
  /// </summary>
  public sealed class EyeSuiteConnectionTest {
    internal EyeSuiteConnectionTest(bool ok, string sentence,
        string serverVersion, long patients, long staticExams) {
      Ok = ok;
      Sentence = sentence;
      ServerVersion = serverVersion;
      Patients = patients;
      StaticExams = staticExams;
    }

    public bool Ok { get; }
    public string Sentence { get; }
    public string ServerVersion { get; }
    public long Patients { get; }
    public long StaticExams { get; }
  }
}
