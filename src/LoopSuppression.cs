using System;

namespace ConsultingPropertyCalculator {
    public static class LoopSuppression {
        /// <summary>
        /// The targeted pair of an update task: the object whose value would be written and, when
        /// present, the object whose change triggered it (both IDs zero when there is none).
        /// </summary>
        public struct UpdateTaskInfo {
            public int TargetObjectTypeId;
            public int TargetObjectId;
            public int TriggeringObjectTypeId;
            public int TriggeringObjectId;

            public UpdateTaskInfo(int targetObjectTypeId, int targetObjectId, int triggeringObjectTypeId, int triggeringObjectId) {
                TargetObjectTypeId = targetObjectTypeId;
                TargetObjectId = targetObjectId;
                TriggeringObjectTypeId = triggeringObjectTypeId;
                TriggeringObjectId = triggeringObjectId;
            }

            /// <summary>
            /// Treats (0, 0) as "no triggering object", so that pair is never looked up.
            /// </summary>
            public bool HasNoTriggeringObject => TriggeringObjectTypeId == 0 && TriggeringObjectId == 0;
        }

        /// <summary>
        /// True when the task must be skipped because either its target or its triggering object is flagged.
        /// </summary>
        /// <param name="isFlagged">Injected so the decision is unit-testable.</param>
        public static bool ShouldSkipUpdate(UpdateTaskInfo info, Func<int, int, bool> isFlagged) {
            // Without a lookup nothing is skipped.
            if (isFlagged == null) return false;
            if (isFlagged(info.TargetObjectTypeId, info.TargetObjectId)) return true;
            // The target is checked first, so a flagged target skips the update even when it has
            // no triggering object.
            return !info.HasNoTriggeringObject && isFlagged(info.TriggeringObjectTypeId, info.TriggeringObjectId);
        }
    }
}
