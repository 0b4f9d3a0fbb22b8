/*
 * Declares the Phase and Rarity enums, whose members take zero-based values in the order they are
 * declared.
 */
namespace RENLELIO.Gift {
    public enum Phase { Boon, Curse, Bailout, Moon, Shop }
    public enum Rarity { 일반, 고급, 희귀, 서사, 전설 }
}
