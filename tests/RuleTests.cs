/*
 * Checks the rules that need no running game. These are which requests LeaseLedger accepts, and
 * how it hands out and takes back one lease per client. They also cover how
 * InteractionHints.ShopText marks the store line, and that the save transpiler throws on a method
 * that lacks the item enumeration.
 */
using System; using System.Collections.Generic; using System.Linq; using HarmonyLib; using WELVOTO.InfinityLight; using Xunit;
namespace Tests;
public class RuleTests {
  [Fact] public void LeaseLedgerAcceptsDistancesFromZeroTo325Only(){
    var ledger=new LeaseLedger();
    // Both ends, 0 and 3.25, are accepted; a value just below 0 or just above 3.25 is refused, and
    // so are NaN and infinity.
    foreach(var d in new[]{0,1.5,3.25}) Assert.True(ledger.CanRequest(1,0,true,true,true,true,d));
    foreach(var d in new[]{-0.01,3.2501,double.NaN,double.PositiveInfinity}) Assert.False(ledger.CanRequest(1,0,true,true,true,true,d));
    // Setting any one of the four flags to false refuses the request.
    Assert.False(ledger.CanRequest(1,0,false,true,true,true,1)); Assert.False(ledger.CanRequest(1,0,true,false,true,true,1));
    Assert.False(ledger.CanRequest(1,0,true,true,false,true,1)); Assert.False(ledger.CanRequest(1,0,true,true,true,false,1));
  }
  [Fact] public void LeaseLedgerHoldsOneLeasePerClientReleasedOnlyByItsId(){
    var ledger=new LeaseLedger();
    Assert.True(ledger.Reserve(1,10)); Assert.False(ledger.Reserve(1,11)); Assert.True(ledger.Reserve(2,11));
    Assert.True(ledger.Owns(1,10)); Assert.False(ledger.Owns(1,11)); Assert.False(ledger.Owns(3,10));
    // A release needs both the client and its leased id to match.
    Assert.False(ledger.Release(1,11)); Assert.False(ledger.Release(2,10)); Assert.True(ledger.TryGet(1,out ulong held)&&held==10);
    Assert.True(ledger.Release(1,10)); Assert.False(ledger.Owns(1,10)); Assert.True(ledger.Reserve(1,12));
  }
  [Fact] public void ShopHintGoesOntoTheItemsOwnStoreLineBeforeItsSlashes(){
    var text="Store\n* Pro-flashlight  //  Price: $25\n* 无尽手电筒  //  Price: $500\n无尽手电筒 // not a store line\n";
    Assert.Equal("Store\n* Pro-flashlight  //  Price: $25\n* 无尽手电筒 (Infinity)  //  Price: $500\n无尽手电筒 // not a store line\n",InteractionHints.ShopText(text));
    // Running ShopText twice still adds the hint only once.
    Assert.Equal("* 无尽手电筒 (Infinity)  //  $1",InteractionHints.ShopText(InteractionHints.ShopText("* 无尽手电筒  //  $1")));
    Assert.Null(InteractionHints.ShopText(null)); Assert.Equal("",InteractionHints.ShopText(""));
  }
  static int SaveWithoutEnumeration()=>new List<int>{1}.Count;
  [Fact] public void SaveTranspilerRefusesAMethodWithoutTheItemEnumeration(){
    var harmony=new Harmony("tests.save");
    var error=Assert.ThrowsAny<Exception>(()=>harmony.Patch(AccessTools.Method(typeof(RuleTests),nameof(SaveWithoutEnumeration)),transpiler:new HarmonyMethod(typeof(WELVOTO.InfinityLight.Patches),nameof(WELVOTO.InfinityLight.Patches.ExcludeVirtualFromSave))));
    Assert.Contains("SaveItemsInShip enumeration changed",error.ToString());
    // The failed patch leaves the method working as it did.
    Assert.Equal(1,SaveWithoutEnumeration());
  }
}
