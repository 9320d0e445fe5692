/*
 * Holds one constant public key string, referenced as PubKey.Value.
 */
namespace RamGuard {
  internal static class PubKey {
    public const string Value = "RUNTMSAAAADSF8G7+m6upZPc6C9M+FhoKAtj36HVMkKLfqCiwd6v4ov5xqYMx5sTaxVGnsrVZg06CzHy+VG0P1QP/mF1olMe";
  }
}
