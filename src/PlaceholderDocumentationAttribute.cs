/*
 * A method-only attribute holding two read-only strings, a description and an input, both set once
 * through its constructor.
 */
using System;

namespace ConsultingPropertyCalculator
{
    [AttributeUsage(AttributeTargets.Method)]
    public class PlaceholderDocumentationAttribute : Attribute
    {
        public PlaceholderDocumentationAttribute(string description, string input)
        {
            this.Description = description;
            this.Input = input;
        }

        public string Description { get; }

        public string Input { get; }
    }
}
