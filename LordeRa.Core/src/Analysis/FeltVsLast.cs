/*
 * Three-way comparison with the previous outing.
 */
namespace LordeRa.Core.Analysis;

public enum FeltVsLast { Better, Same, Worse }
