namespace PritaRel.Config
{
    using System.Collections.Generic;

    /// <summary>
    /// Base of the descriptor's node types, which the editor shows as objects.
    /// </summary>
    public abstract class DescTreeNode
    {
    }

    /// <summary>
    /// The configuration descriptor: its version changes, devices, user set/get update groups,
    /// board and user errors.
    /// </summary>
    public class DescTreeRoot : DescTreeNode
    {
        /// <summary>
        /// What changed in each version of the descriptor.
        /// </summary>
        public IReadOnlyList<DescVersionChange> VersionChanges;

        /// <summary>
        /// The devices, each with its variables.
        /// </summary>
        public IReadOnlyList<DeviceIndexData> Devices;

        /// <summary>
        /// The groups of variables that the user sets and gets in one update.
        /// </summary>
        public IReadOnlyList<UpdateIndexData> UpdateUserSetGet;

        /// <summary>
        /// The board: its parameter partitions and USB settings.
        /// </summary>
        public DescTreeBoard Board;

        /// <summary>
        /// The errors reported to the user.
        /// </summary>
        public IReadOnlyList<UserError> UserErrors;
    }

    /// <summary>
    /// A change of the descriptor.
    /// </summary>
    public class DescVersionChange : DescTreeNode
    {
        /// <summary>
        /// The version that brought the change.
        /// </summary>
        public string Version;

        /// <summary>
        /// What changed.
        /// </summary>
        public string Description;
    }

    /// <summary>
    /// An error reported to the user.
    /// </summary>
    public class UserError : DescTreeNode
    {
        /// <summary>
        /// The code the error is reported with.
        /// </summary>
        public ushort ErrorCode;

        /// <summary>
        /// The error's name.
        /// </summary>
        public string Name;
    }

    /// <summary>
    /// A named group of variables, laid out one after the other.
    /// </summary>
    public abstract class DescTreeGroup : DescTreeNode
    {
        /// <summary>
        /// The group's name, the first part of its variables' paths.
        /// </summary>
        public string Name;

        /// <summary>
        /// The variables, in the order of their layout.
        /// </summary>
        public IReadOnlyList<DescTreeVar> Variables;
    }

    /// <summary>
    /// A device and its variables.
    /// </summary>
    public class DeviceIndexData : DescTreeGroup
    {
        /// <summary>
        /// The device's index.
        /// </summary>
        public byte Index;
    }

    /// <summary>
    /// A group of variables that the user sets and gets in one update.
    /// </summary>
    public class UpdateIndexData : DescTreeGroup
    {
        /// <summary>
        /// The group's index.
        /// </summary>
        public byte Index;
    }

    /// <summary>
    /// The board's parameters and USB settings.
    /// </summary>
    public class DescTreeBoard : DescTreeNode
    {
        /// <summary>
        /// The partitions of the board's parameters.
        /// </summary>
        public IReadOnlyList<DescTreePartition> Parameters;

        /// <summary>
        /// The board's USB settings.
        /// </summary>
        public DescTreeUsbSettings UsbSettings;
    }

    /// <summary>
    /// A partition of the board's parameters.
    /// </summary>
    public class DescTreePartition : DescTreeGroup
    {
    }

    /// <summary>
    /// The board's USB settings.
    /// </summary>
    public class DescTreeUsbSettings : DescTreeGroup
    {
    }
}
