/*
 * Reads the current Steam beta branch name, logging any exception through Jot and returning null
 * instead.
 */
using System;
using VeldeNia.Common;
using Steamworks;

public static class SteamWrapper
{
  public static string GetCurrentBetaBranchName()
  {
    try{
      string name = null;
      SteamApps.GetCurrentBetaName(out name, 64);
      return name;
    }
    catch (Exception ex){
      Jot.Error(ex);
      return null;
    }
  }
}
