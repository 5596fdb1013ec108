using System;
using System.Collections;
using System.Collections.Generic;

namespace Tortabex.Data
{
    /// <summary>
    /// Contrat de noeud de base de données
    /// </summary>
    public interface IEntry : IChildElement, IEquatable<IEntry>
    {
        /// <summary>
        /// Chemin complet en référence à la racine
        /// </summary>
        string FullPath { get; }

        /// <summary>
        /// Chemin complet en partant du noeud parent passé en paramètre
        /// </summary>
        /// <param name="parent">Parent</param>
        /// <param name="includeParentName">
        /// True pour inclure le nom du noeud parent. Par défaut à True.
        /// </param>
        /// <returns>Chemin complet</returns>
        string FullPathFrom(IEntry parent, bool includeParentName = true);

        /// <summary>
        /// Obtient les noeuds enfants
        /// </summary>
        /// <returns>Enfants</returns>
        IEnumerable<IEntry> GetChildren();

        /// <summary>
        /// Obtient les noeuds enfants propriétés
        /// </summary>
        /// <returns>Enfants propriétés</returns>
        IEnumerable<IEntry> GetProperties();

        /// <summary>
        /// Obtient les noeuds enfants indexés
        /// </summary>
        /// <returns>Enfants indexés</returns>
        IEnumerable<IEntry> GetIndexedNodes();

        /// <summary>
        /// Obtient les champs associés à ce noeud
        /// </summary>
        /// <returns>Champs</returns>
        IEnumerable<IField> GetFields();

        /// <summary>
        /// Obtient le noeud enfant correspondant au chemin spécifié ou lève une exception si non trouvé
        /// </summary>
        /// <param name="path">Chemin d'accès</param>
        /// <returns>Noeud enfant s'il a pu être trouvé</returns>
        IEntry Child(string path);

        /// <summary>
        /// Obtient le noeud enfant correspondant au chemin spécifié ou crée le noeud s'il n'est pas trouvé
        /// </summary>
        /// <param name="path">Chemin d'accès</param>
        /// <param name="canCreate">Crée le noeud en cas d'erreur de localisation</param>
        /// <returns>Noeud enfant</returns>
        IEntry Child(string path, bool canCreate);

        /// <summary>
        /// Obtient un noeud enfant correspondant au chemin spécifié s'il existe
        /// </summary>
        /// <param name="path">Chemin d'accès</param>
        /// <param name="child">Enfant</param>
        /// <returns>Vrai si trouvé</returns>
        bool TryGetChild(string path, out IEntry child);

        /// <summary>
        /// Vérifie si le noeud enfant existe
        /// </summary>
        /// <param name="path">Chemin d'accès l'enfant</param>
        /// <returns>Vrai si existe</returns>
        bool ChildExists(string path);

        /// <summary>
        /// Obtient les noms des enfants
        /// </summary>
        /// <returns>Noms des enfants</returns>
        IEnumerable<string> GetChildNames();

        /// <summary>
        /// Obtient le nombre d'enfants
        /// </summary>
        int ChildCount { get; }

        /// <summary>
        /// Obtient le noeud enfant propriété correspondant au chemin spécifié ou lève une exception si non trouvé
        /// </summary>
        /// <param name="path">Chemin d'accès</param>
        /// <returns>Noeud enfant propriété s'il a pu être trouvé</returns>
        IEntry Property(string path);

        /// <summary>
        /// Obtient le noeud enfant propriété correspondant au chemin spécifié ou crée le noeud s'il n'est pas trouvé
        /// </summary>
        /// <param name="path">Chemin d'accès</param>
        /// <param name="canCreate">Crée le noeud en cas d'erreur de localisation</param>
        /// <returns>Noeud enfant propriété</returns>
        IEntry Property(string path, bool canCreate);

        /// <summary>
        /// Obtient un noeud enfant propriété correspondant au chemin spécifié s'il existe
        /// </summary>
        /// <param name="path">Chemin d'accès</param>
        /// <param name="property">Propriété</param>
        /// <returns>Vrai si trouvé</returns>
        bool TryGetProperty(string path, out IEntry property);

        /// <summary>
        /// Vérifie si le noeud enfant propriété existe
        /// </summary>
        /// <param name="path">Chemin d'accès l'enfant</param>
        /// <returns>Vrai si existe</returns>
        bool PropertyExists(string path);

        /// <summary>
        /// Obtient les noms des enfants propriétés
        /// </summary>
        /// <returns>Noms des enfants propriétés</returns>
        IEnumerable<string> GetPropertyNames();

        /// <summary>
        /// Obtient le nombre d'enfants propriétés
        /// </summary>
        int PropertyCount { get; }

        /// <summary>
        /// Crée un noeud enfant indexé avec l'index spécifié et remplace le noeud enfant indexé existant si existant
        /// </summary>
        /// <param name="index">Index d'accès</param>
        /// <returns>Noeud enfant indexé</returns>
        IEntry IndexedNode(int index);

        /// <summary>
        /// Ajoute un noeud enfant indexé
        /// </summary>
        /// <returns>Noeud enfant indexé</returns>
        IEntry IndexedNodeAdd();

        /// <summary>
        /// Insère un noeud enfant indexé à l'index spécifié en décalant l'index des noeuds suivants
        /// </summary>
        /// <param name="index">Index d'accès</param>
        /// <returns>Noeud enfant indexé</returns>
        IEntry IndexedNodeInsert(int index);

        /// <summary>
        /// Obtient le nombre de noeuds enfants
        /// </summary>
        int IndexedNodeCount { get; }

        /// <summary>
        /// Contenu du noeud
        /// </summary>
        IField ValueField { get; }

        /// <summary>
        /// Accesseur pour les champs
        /// </summary>
        /// <param name="name">Nom du champs</param>
        /// <returns>Valeur</returns>
        IField this[string name] { get; }

        /// <summary>
        /// Obtient le champ avec le nom spécifié ou crée le champ s'il n'existe pas
        /// </summary>
        /// <param name="name">Nom du champ</param>
        /// <param name="canCreate">Crée le champ s'il est inexistant</param>
        /// <returns>Champ</returns>
        IField this[string name, bool canCreate] { get; }

        /// <summary>
        /// Obtient le champ avec le nom spécifié s'il existe
        /// </summary>
        /// <param name="name">Nom du champ</param>
        /// <param name="field">Champ correspondant</param>
        /// <returns>Vrai s'il existe</returns>
        bool TryGetField(string name, out IField field);

        /// <summary>
        /// Teste l'existence d'un champ
        /// </summary>
        /// <param name="name">Nom du champ</param>
        /// <returns>Vrai s'il existe</returns>
        bool FieldExists(string name);

        /// <summary>
        /// Obtient les noms des champs associés à ce noeud
        /// </summary>
        /// <returns>Noms des champs</returns>
        IEnumerable<string> GetFieldNames();

        /// <summary>
        /// Obtient le nombre de champs associés à ce noeud
        /// </summary>
        int FieldCount { get; }

        /// <summary>
        /// Supprime tous les noeuds enfants et les champs dépedants de ceux-ci
        /// </summary>
        void ClearChildren();

        /// <summary>
        /// Supprime tous les noeuds enfants propriétées
        /// </summary>
        void ClearProperties();

        /// <summary>
        /// Supprime tous les champs
        /// </summary>
        void ClearFields();

        /// <summary>
        /// Supprime tous les noeuds enfants indexés
        /// </summary>
        void ClearIndexedNodes();

        /// <summary>
        /// Supprime toute valeur, tout champ et noeud enfant indexé et enfant propriété de ce noeud
        /// </summary>
        void ClearAll();
        
        /// <summary>
        /// Indique si ce noeud est une propriété
        /// </summary>
        bool IsProperty { get; }

        /// <summary>
        /// Indique si le noeud est indexé
        /// </summary>
        bool IsIndexed { get; }
    }
}
