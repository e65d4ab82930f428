/*
 * Counts live objects by class: each object deriving from InstanceCounter adds one under its
 * runtime type's simple name when built, and removes one when finalized. Objects that are no
 * longer reachable still count until the collector finalizes them. Classes with the same name in
 * different namespaces share a counter.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Weldatix
{
    public class InstanceCounter
    {
        public InstanceCounter() {
            // GetType returns the most derived type, so a subclass counts under its own name
            // rather than under InstanceCounter.
            Type type = this.GetType();
            InstanceCounterManager.IncrementInstances(type);
        }

        ~InstanceCounter() {
            Type type = this.GetType();
            InstanceCounterManager.DecrementInstances(type);
        }
    }

    public static class InstanceCounterManager
    {
        static Dictionary<string, int> instancesCounters = new Dictionary<string,int>();

        // The finalizer thread decrements while other threads construct, so the counters are
        // changed under the class's lock.
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void IncrementInstances(Type classType) {
            if (instancesCounters.ContainsKey(classType.Name)) {
                instancesCounters[classType.Name] = instancesCounters[classType.Name] + 1;
            }
            else {
                instancesCounters.Add(classType.Name, 1);
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void DecrementInstances(Type classType) {
            instancesCounters[classType.Name] = instancesCounters[classType.Name] - 1;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static int GetNrOfInstances(string classType) {
            // A name that was never counted gives 0.
            if (instancesCounters.ContainsKey(classType)) {
                return instancesCounters[classType];
            }
            else {
                return 0;
            }
        }

        public static int GetNrOfInstances(Type classType) {
            return GetNrOfInstances(classType.Name);
        }
    }
}
