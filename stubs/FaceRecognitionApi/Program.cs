// Stand-in for the external face-recognition HTTP API (see FaceApi.cs). It listens on
// http://127.0.0.1:5080, the FaceRecognition:BaseUrl of src/appsettings.json, unless --urls says
// otherwise.
FaceRecognitionApi.FaceApi.Create(args).Run();
