/*
 * Two risk levels an item can carry: safe or warning.
 */
namespace DradeLix.Core
{
    public enum RiskLevel { Safe, Warning }
}
