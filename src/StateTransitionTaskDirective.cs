using System;
using System.Runtime.Serialization;
using MFiles.VAF.AppTasks;
using MFilesAPI;

namespace ConsultingPropertyCalculator
{
	/// <summary>
	/// Durable directive for a single-object state transition.
	/// Queued by the realtime state transition automation when an object enters
	/// an eligible carrier state. Processed by VaultApplication.ProcessStateTransition.
	///
	/// Fields needed to identify the transition at drain time (from the array definition):
	/// - TransitionName: the IDE-visible name of the transition
	/// - ToStateId: target state (used for cross-workflow transitions)
	/// - ToWorkflowId: target workflow (-1 if same workflow)
	///
	/// CreatedAtVersion: server version at queue time — used for arrears detection on drain.
	/// </summary>
	[DataContract]
	public class StateTransitionTaskDirective : TaskDirective, IObjIDDirective
	{
		/// <summary>Empty constructor for deserialization.</summary>
		public StateTransitionTaskDirective()
		{
		}

		/// <summary>Parameterized constructor for building a directive from a realtime automation context.</summary>
		public StateTransitionTaskDirective(
			MFilesAPI.ObjID objID,
			string transitionName,
			int toStateId,
			int toWorkflowId = -1,
			int createdAtVersion = 0)
			: this()
		{
			// The object identity is required; the other fields have defaults.
			if (objID == null)
				throw new ArgumentNullException(nameof(objID));

			// ObjID is split into plain integers so the directive holds only serializable data
			// members.
			this.ObjectID = objID.ID;
			this.ObjectTypeID = objID.Type;
			this.TransitionName = transitionName;
			this.ToStateId = toStateId;
			// Defaults to -1, meaning the transition stays within the current workflow.
			this.ToWorkflowId = toWorkflowId;
			// Defaults to 0 when the caller gives no queue-time version.
			this.CreatedAtVersion = createdAtVersion;
		}

		/// <summary>
		/// Each DataMember property needs a public setter so deserialization through the empty
		/// constructor can fill it.
		/// </summary>
		[DataMember]
		public int ObjectID { get; set; }

		[DataMember]
		public int ObjectTypeID { get; set; }

		/// <summary>IDE-visible name of the state transition to select at drain time.</summary>
		[DataMember]
		public string TransitionName { get; set; }

		/// <summary>
		/// Target state ID for the transition.
		/// Used when multiple transitions share the same name or when logging/diagnostics.
		/// </summary>
		[DataMember]
		public int ToStateId { get; set; }

		/// <summary>
		/// Target workflow ID, or -1 if the transition is within the same workflow.
		/// Cross-workflow transitions require the object to be in the correct source workflow
		/// at drain time — checked by the drain processor before execution.
		/// </summary>
		[DataMember]
		public int ToWorkflowId { get; set; }

		/// <summary>
		/// Server version at the time the directive was queued.
		/// ProcessStateTransition skips the task when the object has a newer version.
		/// </summary>
		[DataMember]
		public int CreatedAtVersion { get; set; }
	}
}
