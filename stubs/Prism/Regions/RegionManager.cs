// Stands in for Prism (Prism.Regions): keeps the regions that controls declare with the RegionName attached
// property and the views registered for each region name; a view is created when its region and its
// registration both exist, whichever comes first.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace Prism.Regions
{
    public interface IRegionManager
    {
        IRegionManager RegisterViewWithRegion(string regionName, Func<object> getContentDelegate);
    }

    public class RegionManager : IRegionManager
    {
        // Set by the bootstrapper on the shell; inherited by every element below it, so that a control
        // carrying RegionName finds the manager its region belongs to.
        public static readonly DependencyProperty RegionManagerProperty =
            DependencyProperty.RegisterAttached("RegionManager", typeof(IRegionManager), typeof(RegionManager),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits, RegionManagerChanged));

        public static readonly DependencyProperty RegionNameProperty =
            DependencyProperty.RegisterAttached("RegionName", typeof(string), typeof(RegionManager),
                new PropertyMetadata(null, RegionNameChanged));

        private readonly Dictionary<string, IRegion> regions = new Dictionary<string, IRegion>();
        private readonly Dictionary<string, List<Func<object>>> registrations = new Dictionary<string, List<Func<object>>>();

        public static IRegionManager GetRegionManager(DependencyObject target)
        {
            return (IRegionManager)target.GetValue(RegionManagerProperty);
        }

        public static void SetRegionManager(DependencyObject target, IRegionManager value)
        {
            target.SetValue(RegionManagerProperty, value);
        }

        public static string GetRegionName(DependencyObject regionTarget)
        {
            return (string)regionTarget.GetValue(RegionNameProperty);
        }

        public static void SetRegionName(DependencyObject regionTarget, string regionName)
        {
            regionTarget.SetValue(RegionNameProperty, regionName);
        }

        public IRegionManager RegisterViewWithRegion(string regionName, Func<object> getContentDelegate)
        {
            List<Func<object>> list;
            if (!registrations.TryGetValue(regionName, out list))
            {
                list = new List<Func<object>>();
                registrations[regionName] = list;
            }
            list.Add(getContentDelegate);

            IRegion region;
            if (regions.TryGetValue(regionName, out region))
                region.Add(getContentDelegate());
            return this;
        }

        private void AddRegion(string regionName, DependencyObject host)
        {
            if (regions.ContainsKey(regionName))
                throw new InvalidOperationException("Region " + regionName + " is already defined.");
            IRegion region = new Region(regionName, host);
            regions[regionName] = region;
            List<Func<object>> list;
            if (registrations.TryGetValue(regionName, out list))
                foreach (Func<object> getContent in list)
                    region.Add(getContent());
        }

        private static void RegionNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (DesignerProperties.GetIsInDesignMode(d))
                return;
            TryCreateRegion(d);
        }

        private static void RegionManagerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TryCreateRegion(d);
        }

        // The region is made once the control has both its name and (set or inherited) its manager.
        private static void TryCreateRegion(DependencyObject d)
        {
            string regionName = GetRegionName(d);
            RegionManager manager = GetRegionManager(d) as RegionManager;
            if (string.IsNullOrEmpty(regionName) || manager == null)
                return;
            if (manager.regions.TryGetValue(regionName, out IRegion existing) && existing is Region r && r.Host == d)
                return;
            manager.AddRegion(regionName, d);
        }
    }
}
