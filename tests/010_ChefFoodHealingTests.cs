/*
 * Checks that the ChefFoodHealing plugin multiplies a food pickup's healing when its trigger is
 * touched, and only once per pickup. Pickup builds a root with a child trigger holding the
 * HealthPickup, optionally marked by ChefFoodPickController, and the tests call OnTriggerStay
 * directly.
 */
using ChefFoodHealing;
using HarmonyLib;
using RoR2;
using UnityEngine;
using Xunit;

public class ChefFoodHealingTests : PartTest
{
    static HealthPickup Pickup(string rootName, bool controller = false)
    {
        var root = new GameObject(rootName);
        var child = new GameObject("Trigger");
        child.transform.SetParent(root.transform);
        if (controller) child.AddComponent<ChefFoodPickController>();
        var pickup = child.AddComponent<HealthPickup>();
        pickup.baseObject = root;
        pickup.flatHealing = 4f;
        pickup.fractionalHealing = 0.08f;
        return pickup;
    }

    [Fact]
    public void FoodHealingIsMultipliedOnce()
    {
        Load<ChefFoodHealingPlugin>();
        HealthPickup food = Pickup("ChefFoodPickup(Clone)");
        food.OnTriggerStay(null);
        food.OnTriggerStay(null);
        // The default multiplier turns 4 into 20 and 0.08 into 0.4, a factor of 5, even after two
        // touches.
        Assert.Equal(20f, food.flatHealing, 3);
        Assert.Equal(0.4f, food.fractionalHealing, 3);
    }

    [Fact]
    public void FoodIsFoundByItsControllerAndOtherPickupsKeepTheirHealing()
    {
        Load<ChefFoodHealingPlugin>("[General]\nHealingMultiplier = 2\n");
        HealthPickup food = Pickup("HealthOrb", controller: true), orb = Pickup("HealthOrb");
        // The food is recognised by the controller on its child, although both roots are named
        // HealthOrb.
        food.OnTriggerStay(null);
        orb.OnTriggerStay(null);
        Assert.Equal(8f, food.flatHealing, 3);
        Assert.Equal(0.16f, food.fractionalHealing, 3);
        Assert.Equal(4f, orb.flatHealing, 3);
        Assert.Equal(0.08f, orb.fractionalHealing, 3);
    }
}
