/*
 * Holds one card's data as public fields that other code sets and reads; unset numbers default to
 * zero and references to null, and only Kind is computed, deriving a stacking label from Stack and
 * MaxStack.
 */
using System;

namespace RENLELIO.Gift
{





    #region Card



    public class Card
    {
        public string Id;
        public string Name;
        public string Desc;
        public Rarity Rarity;

        public bool Curse;
        public bool Plague;
        public bool Stack;
        /// <summary>
        /// Category alone starts with a default label, so it is never null unless assigned null.
        /// </summary>
        public string Category = "기타";  // 카테고리

        public float Sell, StaminaRegen, BatteryDrain, DamageTaken, Speed, Quota;
        public int InsidePower;
        public bool SecondWind, LizardKillable, ThrowHit, CalmRegen, Special;
        public int ShopItems, Rerolls;
        public string Moon;
        public int EnemyHp, CreditLoss;
        public float EnemyDamage, EnemySpeed, EnemySight;
        public float TimeSpeed;
        public float ScrapValue, ScrapAmount;
        public float FallDamage, Jump, Climb;
        public int OutsidePower;
        public int Credits;
        public int ShovelForce, KnifeForce;
        public bool LightsOut, MapOff, Mimic;
        public int MaxStack;
        public bool Fireflies, Minimap;
        public float WeightCut;
        public string Unlock;
        public string Fx;
        public int ShopSlots, ShopDiscount, ExtraChoice;
        public float ShopDeal;
        public string EnemyName, Weather;
        public float EnemyWeight, WeatherChance, ClearChance;
        public bool UnlockEnemy;
        public string UnlockWeather;
        public string[] GiveItems;
        public string Requires;
        /// <summary>
        /// Available is a delegate with no default, so it is null until set, and invoking it then
        /// throws.
        /// </summary>
        public Func<bool> Available;
        public bool Consumable;
        public int LoseTalents;
        public Rarity LoseUpTo;

        /// <summary>
        /// Stack true with MaxStack 0 gives the first label; MaxStack 3, or Stack false, gives the
        /// second.
        /// </summary>
        public string Kind => Stack && MaxStack <= 0 ? "무한" : "일반";
    }



    #endregion

}
