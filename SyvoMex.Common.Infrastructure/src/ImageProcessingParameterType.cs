using System;

namespace SyvoMex.Common.Infrastructure
{
    /// <summary>
    /// Describes the image process parameters, including the type, following it's serialization.
    /// </summary>
    /// <remarks>
    /// Unfortunately the type cannot be deserialized and which therefore need to be evaulate when required at runtime.  This class provides a description for use when this is required.
    /// </remarks>
    public class ImageProcessingParameterType
    {
        /// <summary>
        /// Current unique identifier.
        /// </summary>
        private int id;
        private string name;
        private Type type;

        /// <summary>
        /// Initializes a new instance of the <see cref="ImageProcessingParameterType"/> class.
        /// </summary>
        /// <param name="id">The unique identifier for the type.</param>
        /// <param name="type">The .NET type.</param>
        public ImageProcessingParameterType(int id, string name, Type type)
        {
            this.id = id;
            this.name = name;
            this.type = type;
        }


        /// <summary>
        /// Gets the unique identifier for the type.
        /// </summary>
        public int Id {
            get
            {
                return this.id;
            }
        }

        /// <summary>
        /// Gets the name of the type.
        /// </summary>
        public string Name
        {
            get
            {
                return this.name;
            }
        }

        /// <summary>
        /// Gets the .NET type.
        /// </summary>
        public Type Type
        {
            get
            {
                return this.type;
            }
        }



        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            return this.Id.ToString() + ", " + this.Name + ", " + this.Type?.ToString();
        }
    }
}
