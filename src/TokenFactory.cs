/*
 * Keeps a registry of operator token classes, keyed both by type and by symbol, and creates new
 * token instances from it. The static constructor scans the executing assembly once, before any
 * lookup. Only classes there that are assignable to OperatorToken and carry exactly one Operator
 * attribute get registered.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Ixtarex.Sequences
{
    public class TokenFactory
    {
        static Dictionary<Type, TokenFactory> factories;
        static Dictionary<string, TokenFactory> names;

        public Type TokenType { get; private set; }

        public string Name { get; private set; }

        static TokenFactory()
        {
            factories = new Dictionary<Type, TokenFactory>();
            names = new Dictionary<string, TokenFactory>();

            CreateAssemblyFactories(Assembly.GetExecutingAssembly());
        }

        private static void CreateAssemblyFactories(Assembly assembly)
        {
            foreach (Type type in assembly.GetTypes())
            {
                if (typeof(OperatorToken).IsAssignableFrom(type))
                {
                    object[] operatorAttribute = type.GetCustomAttributes(typeof(OperatorAttribute), true);

                    if (operatorAttribute.Length == 1)
                    {
                        CreateFactory(type, ((OperatorAttribute)operatorAttribute[0]).Name);
                    }
                }
            }
        }

        private static TokenFactory CreateFactory(Type type, string name)
        {
            TokenFactory tf = new TokenFactory(type);

            // Two classes with the same symbol make Add throw, and because this runs in the static
            // constructor the error surfaces as a TypeInitializationException.
            factories.Add(type, tf);
            names.Add(name, tf);

            // Name starts as the class name in the constructor and is replaced here with the
            // symbol.
            tf.Name = name;

            return tf;
        }

        private TokenFactory(Type type)
        {
            TokenType = type;
            Name = type.Name;
        }

        public Token CreateToken()
        {
            // Uses the token type's public parameterless constructor.
            return (Token)Activator.CreateInstance(TokenType);
        }

        public static TokenFactory FromType(Type type)
        {
            TokenFactory tf;
            // An unknown type or symbol gives null rather than throwing.
            factories.TryGetValue(type, out tf);
            return tf;
        }

        public static TokenFactory FromName(string name)
        {
            TokenFactory tf;
            names.TryGetValue(name, out tf);
            return tf;
        }

        public static TokenFactory FromToken(Token token)
        {
            return FromType(token.GetType());
        }
    }
}
