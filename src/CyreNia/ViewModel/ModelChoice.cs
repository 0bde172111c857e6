using System;

namespace CyreNia.ViewModel
{
    /// <summary>One entry of a choice list: an id and the name shown for it.</summary>
    public sealed class ModelChoice
    {
        public ModelChoice(Guid id, string name)
        {
            Id = id;
            Name = name;
        }

        public Guid Id { get; private set; }

        public string Name { get; private set; }

        /// <summary>
        /// Controls that show the object without a template or display member show this name.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
