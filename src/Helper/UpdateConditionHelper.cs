/*
 * Decides whether this machine matches any entry in a list of update target conditions and, on the
 * first match, hands back that entry's package URL and MD5. Each condition ANDs three checks: the
 * installed application's version read from the registry, the OS version, and a location check of
 * region LCID and language. A null scope means no restriction at that level. Version ranges are
 * inclusive. Exceptions reaching CheckTargetsCondition are logged and counted as a match.
 */
using IxmeRix.Data;
using IxmeRix.Models;
using Microsoft.Win32;
using Shareit.Common.Log;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace IxmeRix.Helper
{
    public class UpdateConditionHelper
    {
        /// <summary>
        /// Returns dotted version text that CheckOSVersionCondition parses back into a Version.
        /// </summary>
        private static string GetLocalOSVersion()
        {
            return Environment.OSVersion.Version.ToString();
        }

        private static string GetLocalSystemLanguage()
        {
            return CultureInfo.CurrentCulture.Name;
        }

        /// <summary>
        /// LCID is the numeric culture identifier; CheckRegionCondition compares it directly with
        /// RegionScope values cast to int, so those enum values must be LCIDs to ever match.
        /// </summary>
        private static int GetLocalSystemRegion()
        {
            return CultureInfo.CurrentCulture.LCID;
        }

        /// <summary>
        /// Get version of installed SHAREit from registry.
        /// </summary>
        /// <returns> SHAREit version</returns>
        public static Version GetInstalledPackageVersion()
        {
            // Starts from the default so that any failure below still returns 0.0.0.0.
            Version installedVersion = new Version(UpdateConfig.DefaultVersionValue);
            try
            {
                Logger.LogMethodEntry(LOGSEVERITY.DEBUG);

                using (RegistryKey registKey = Registry.LocalMachine.OpenSubKey(UpdateConfig.InstalledPackageKey))
                {
                    // A missing value falls back to the default text. A missing key makes
                    // OpenSubKey return null, so GetValue throws. A non-string value fails the
                    // cast, and malformed text fails Version parsing. All of these land in the
                    // catch and leave the default.
                    installedVersion = new Version((string)registKey.GetValue(UpdateConfig.InstalledPackageVersionValue, UpdateConfig.DefaultVersionValue));
                }

                Logger.LogMethodExit(LOGSEVERITY.DEBUG);
            }
            catch (Exception e)
            {
                Logger.LogMethodException(e.Message, LOGSEVERITY.ERROR);
            }

            return installedVersion;
        }

        /// <summary>
        /// Check if the current installed SHAREit is out of scope
        /// </summary>
        private static bool CheckSHAREitVersionCondition(SHAREitVersionType versions)
        {
            bool isInScope = false;
            if (null != versions)
            {
                Version currentVersion = GetInstalledPackageVersion();
                if (string.IsNullOrEmpty(versions.max)
                    && string.IsNullOrEmpty(versions.min))
                {
                    isInScope = true;
                }
                else if (string.IsNullOrEmpty(versions.max))
                {
                    Version minVersion = new Version(versions.min);
                    isInScope = (currentVersion >= minVersion);
                }
                else if (string.IsNullOrEmpty(versions.min))
                {
                    Version maxVersion = new Version(versions.max);
                    isInScope = (currentVersion <= maxVersion);
                }
                else
                {
                    Version maxVersion = new Version(versions.max);
                    Version minVersion = new Version(versions.min);
                    isInScope = (currentVersion <= maxVersion) && (currentVersion >= minVersion);
                }
            }
            else
            {
                isInScope = true;
            }

            return isInScope;
        }

        /// <summary>
        /// Check if the current operating system is out of scope
        /// </summary>
        private static bool CheckOSVersionCondition(OSVersionType versions)
        {
            bool isInScope = false;
            if (null != versions)
            {
                Version osVersion = new Version(GetLocalOSVersion());
                // Version comparison treats an unset component as lower than any set one. For
                // example, OS 10.0.19041.0 compares greater than max "10.0", so that bound
                // excludes it.
                if (string.IsNullOrEmpty(versions.max)
                    && string.IsNullOrEmpty(versions.min))
                {
                    isInScope = true;
                }
                else if (string.IsNullOrEmpty(versions.max))
                {
                    Version minVersion = new Version(versions.min);
                    isInScope = (osVersion >= minVersion);
                }
                else if (string.IsNullOrEmpty(versions.min))
                {
                    Version maxVersion = new Version(versions.max);
                    isInScope = (osVersion <= maxVersion);
                }
                else
                {
                    Version maxVersion = new Version(versions.max);
                    Version minVersion = new Version(versions.min);
                    isInScope = (osVersion <= maxVersion && osVersion >= minVersion);
                }
            }
            else
            {
                isInScope = true;
            }

            return isInScope;
        }

        /// <summary>
        /// Check if given language is the same as or near to current system language
        /// </summary>
        private static bool CheckCultureInfoLanguage(string target)
        {
            try
            {
                CultureInfo localCultureInfo = CultureInfo.CurrentCulture;
                // An unknown culture name throws CultureNotFoundException, which is caught below
                // and yields false.
                CultureInfo targetCultureInfo = new CultureInfo(target);

                #region check if two cultureinfo is the same
                // The checks compare the local culture with the target and with up to three of the
                // local culture's ancestors. They also compare the local culture with up to three
                // of the target's ancestors, and finally compare the two parents. Example: local
                // en-US matches target "en" via its parent and "en-GB" via the shared parent "en".
                // Local "en" matches target "en-US" because the target's parent is "en".
                if (localCultureInfo.Name == targetCultureInfo.Name)
                {
                    return true;
                }
                else if (null != localCultureInfo.Parent && localCultureInfo.Parent.Name == targetCultureInfo.Name)
                {
                    return true;
                }
                else if (null != localCultureInfo.Parent && null != localCultureInfo.Parent.Parent && localCultureInfo.Parent.Parent.Name == targetCultureInfo.Name)
                {
                    return true;
                }
                else if (null != localCultureInfo.Parent
                    && null != localCultureInfo.Parent.Parent
                    && null != localCultureInfo.Parent.Parent.Parent
                    && localCultureInfo.Parent.Parent.Parent.Name == targetCultureInfo.Name)
                {
                    return true;
                }
                else if (null != targetCultureInfo.Parent && targetCultureInfo.Parent.Name == localCultureInfo.Name)
                {
                    return true;
                }
                else if (null != targetCultureInfo.Parent
                    && null != targetCultureInfo.Parent.Parent
                    && targetCultureInfo.Parent.Parent.Name == localCultureInfo.Name)
                {
                    return true;
                }
                else if (null != targetCultureInfo.Parent
                    && null != targetCultureInfo.Parent.Parent
                    && null != targetCultureInfo.Parent.Parent.Parent
                    && targetCultureInfo.Parent.Parent.Parent.Name == localCultureInfo.Name)
                {
                    return true;
                }
                else if (null != localCultureInfo.Parent
                    && null != targetCultureInfo.Parent
                    && targetCultureInfo.Parent.Name == localCultureInfo.Parent.Name)
                {
                    return true;
                }
                #endregion
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                Logger.LogMethodException(e.Message, LOGSEVERITY.ERROR);
                return false;
            }
        }

        /// <summary>
        /// Check if the current system language is out of scope
        /// </summary>
        private static bool CheckLanguageCondition(List<string> LanguangScopes)
        {
            // A null list means no restriction. An empty list runs no iterations, so it leaves the
            // result false. One matching entry is enough.
            bool isInScope = false;
            if (null != LanguangScopes)
            {
                foreach (string lang in LanguangScopes)
                {
                    if (CheckCultureInfoLanguage(lang))
                    {
                        isInScope = true;
                        break;
                    }
                }
            }
            else
            {
                isInScope = true;
            }
            return isInScope;
        }

        /// <summary>
        /// Check if the current system region is out of scope
        /// </summary>
        private static bool CheckRegionCondition(List<RegionScope> RegionScopes)
        {
            bool isInScope = false;
            if (null != RegionScopes)
            {
                // Needs an exact LCID match with one entry. As with languages, null allows
                // everything and an empty list allows nothing.
                int localRegionCode = GetLocalSystemRegion();
                foreach (RegionScope region in RegionScopes)
                {
                    if (localRegionCode == (int)region)
                    {
                        isInScope = true;
                        break;
                    }
                }
            }
            else
            {
                isInScope = true;
            }

            return isInScope;
        }

        /// <summary>
        /// Check if the current language and region is out of scope
        /// </summary>
        private static bool CheckLocationCondition(LocationType location)
        {
            // The region must pass before the language is checked, and both must pass.
            if (null == location)
            {
                return true;
            }

            if (!CheckRegionCondition(location.RegionScopes))
            {
                return false;
            }

            if (CheckLanguageCondition(location.LanguangScopes))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Check if a single condition set is suitable for this environment
        /// </summary>
        private static bool CheckTargetCondition(TargetCondition condition)
        {
            // Checks short-circuit in this order, so OS and location are skipped once the version
            // fails. A null condition throws NullReferenceException here, which the caller counts
            // as a match.
            return CheckSHAREitVersionCondition(condition.VersionScope) && CheckOSVersionCondition(condition.OSScope) && CheckLocationCondition(condition.Location);
        }

        /// <summary>
        /// CHeck if any of given condition sets are suitable for this environment
        /// </summary>
        public static bool CheckTargetsCondition(List<TargetCondition> conditions, out string webPackageURL, out string webPackageMD5)
        {
            // The list is walked in order and the first matching item wins, so order sets
            // priority. A null list counts as a match. An exception also counts as a match,
            // because it is caught before any out value is assigned. Either way the URL and MD5
            // stay empty, so a true result can come with an empty URL.
            bool isMatching = false;
            webPackageURL = string.Empty;
            webPackageMD5 = string.Empty;
            try
            {
                if (null != conditions)
                {
                    foreach (var item in conditions)
                    {
                        if (CheckTargetCondition(item))
                        {
                            isMatching = true;
                            // Appends the item's timestamp as a query value: Address A and
                            // timestamp 5 give "A?timestamp=5".
                            webPackageURL = string.Format(UpdateConfig.WebRequestFormat, item.Address, item.timestamp);
                            webPackageMD5 = item.MD5;
                            break;
                        }
                    }
                }
                else
                {
                    isMatching = true;
                }
            }
            catch (Exception e)
            {
                isMatching = true;
                Logger.LogMethodException(e.Message, LOGSEVERITY.ERROR);
            }
            return isMatching;
        }
    }
}
