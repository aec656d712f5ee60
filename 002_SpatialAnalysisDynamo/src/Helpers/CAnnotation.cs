//THIS DOCUMENT CONTAINS ALL THE CLASSES OF THE EXPORT STRUCTURE '_recordingData'

using System;
using System.Linq;
using System.Threading.Tasks;

namespace SpatialAnalysisDynamo.Helpers
{
    ///----------- General classes that are overriden by others-------


    /// <summary>
    /// main annotation object, contains a list of annotations
    /// </summary>
    [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)]
    public class CAnnotation : AObject
    {
        public CAnnotationObject[] annotations;

    }
    /// <summary>
    /// main annotation object
    /// </summary>
    [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)]
    public class CAnnotationObject : AResult
    {
        public string[] tags;
        public string[] screenshots;

        /// <summary>
        /// Defaults to 0 when the JSON has no Id.
        /// </summary>
        public int Id = 0;

        /// <summary>
        /// IdlingHandler compares against this exact string to choose the annotation layout.
        /// </summary>
        public override string getType() { return "AnnotationResult"; }


        public string text;
        public string opinion;
        public string title;
        public CRank ranking;
        public CTransform transform;





    }



    //---------- Spatial Exp classes------------------------
    /// <summary>
    /// main surveys object
    /// </summary>
    [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)]
    public class CSpatialExperience : AObject
    {
        public CSpatialExperienceObject[] surveys;
    }
    /// <summary>
    /// main survey object of the type aseper spatial experience
    /// </summary>
    [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)]
    public class CSpatialExperienceObject : AResult
    {
        /// <summary>
        /// Any value other than "AnnotationResult" selects the survey layout.
        /// </summary>
        public override string getType() { return "SpatialExperienceResult"; }
        public object[] settings;
        public CQuestion[] questions;

        public string title;
        public CTransform transform;


    }

    /// <summary>
    /// representing a question from the suvery 
    /// it is an array of rankings
    /// </summary>
    [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)]
    public class CQuestion
    {
        public CRank[] semanticDifferentials;
        public string question;
     
    }






    //---------General classes-------------


    /// <summary>
    ///each semantihc differential
    /// </summary>
    [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)]
    public class CRank
    {
        public string positivePolar;
        /// <summary>
        /// Number of stars drawn. input must be within 0..size, because input - 1 is used as an
        /// index.
        /// </summary>
        public int size;
        public int defaultEmptyValue;
        /// <summary>
        /// 1-based selected rating. 0 means no selection.
        /// </summary>
        public int input;
        public string negativePolar;
    }







    /// <summary>
    /// object that contains the coordinates of a transform. Only one of these is used
    /// </summary>
    [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)]
    public class CTransform
    {
        public CTransformPoint rotation;
        public CTransformPoint translation;
        public CTransformPoint scale3D;
    }
    /// <summary>
    /// the trasnform object
    /// </summary>
    [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)]
    public class CTransformPoint
    {
        public double x;
        public double y;
        public double z;
    }



    /// <summary>
    /// main wayfinding object
    /// </summary>
    [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)]
    public class CWayfinding : AObject
    { 
        public CScenarios[] wayfindingScenarios;
        public string Task;
    }

    /// <summary>
    /// the class that has the trnasform and a check point
    /// </summary>
    [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)]
    public class CEndStartpoint
    {
        public CCheckpoint checkpoint;

        public CTransform transform;
    }
    /// <summary>
    /// the class that contains the check point information
    /// </summary>
    [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)]
    public class CCheckpoint
    {
        public string text;

        public string title;
    }
    /// <summary>
    /// the class containign the session data
    /// </summary>
    [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)]
    public class CSessionData
    {
        public string evaluatedGroup;

        public bool vrMode;

        public string startTime;

        public double walkspeed;

        public double flyspeed;

        public string participantName;
    }

    /// <summary>
    /// class with the scenarios that the wayfindign task has
    /// </summary>
    [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)]
    public class CScenarios
    {
        public CEndStartpoint start;
        public CEndStartpoint end;
        public string[] timestamps;
        public CTransform[] trajectory;
    }

    //----------------------PARENT CLASSES-------------------------


    /// <summary>
    /// root object 
    /// </summary>
    [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)]
    public abstract class AObject
    {
        public CSessionData sessionData;
        public string startTime;
        public string endTime;
    }

    /// <summary>
    /// Object of individual results
    /// </summary>
    [Autodesk.DesignScript.Runtime.IsVisibleInDynamoLibrary(false)]
    public abstract class AResult
    {
        /// <summary>
        /// Back link to the container. Its sessionData supplies the participant name shown in the
        /// tooltip.
        /// </summary>
        public AObject parent;
        /// <summary>
        /// Element id in the Revit model. It is compared with ElementId.IntegerValue to find the
        /// result under the cursor.
        /// </summary>
        public int revit_id;
        public abstract string getType();
    }

}
